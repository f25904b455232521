/*
 * Unit tests for the engine-free parts of the mod system: seeded random numbers, the extension
 * catalog, settings conditions and drafts, the management list, update batches and their inbox,
 * request headers, version ranges, capability reports, assembly metadata, and an update round trip
 * against a local server script. Mod builds a loaded, applied mod with version 1.2.0 by default.
 * Json clones its root element so the element stays usable apart from its document. Setting labels
 * a definition with its upper-cased key.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DALVEVAN.ModEditor.ModSystem;
using DALVEVAN.ModEditor.ModSystem.Validation;
using DALVEVAN.ModEditor.ScriptEditor;
using Xunit;

// Pure parts of the mod system only: nothing here may construct a GodotObject or call GD.*.
public class ModSystemTests
{
    private static ModLoader.LoadedMod Mod(string id, string version = "1.2.0", string postId = "12345", string author = "ann")
        => new() { Manifest = new ValriLioManifest { Id = id, Name = id, Version = version, Author = author, PostId = postId }, Applied = true };

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    private static ValriLioSettingDefinition Setting(string key, string type, params string[] options)
        => new() { Key = key, Type = type, Label = key.ToUpperInvariant(), Options = options.Select(value => new ValriLioSettingDefinition.Option { Value = value }).ToList() };

    [Fact]
    public void SeededRandomStaysInRangeAndRejectsTheBiasedTail()
    {
        var random = new ValriLioSeededRandom("Owner");
        // The range is half-open, so a minimum equal to the maximum leaves no value and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => random.Integer(1, "s", 0, 5, 5));
        for (ulong index = 0; index < 200; index++)
        {
            int value = random.Integer(7, "s", index, -5, 5);
            // The maximum 5 is excluded, so values run from -5 to 4.
            Assert.InRange(value, -5, 4);
            // The first attempt whose hash is at least 2^64 mod span decides, as value mod span.
            ulong span = 10, limit = (0UL - span) % span;
            for (uint attempt = 0; ; attempt++)
            {
                // The owner appears in lower case even though the random was built with "Owner".
                // Seed, index and attempt are fixed-width lower-case hex separated by NUL
                // characters, so this text must match the one the class hashes byte for byte.
                string input = $"mod-random-v1\0owner\0{7UL:x16}\0s\0{index:x16}\0{attempt:x8}";
                ulong hash = BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
                // For span 10, limit = 2^64 mod 10 = 6. Hashes 0..5 are drawn again, so the values
                // accepted form a whole multiple of 10 and each result is equally likely.
                if (hash < limit) continue;
                Assert.Equal((int)(hash % span) - 5, value);
                break;
            }
            // Unit stays in [0, 1) for the same seed, stream and index.
            Assert.InRange(random.Unit(7, "s", index), 0.0, 0.9999999999);
        }
    }

    [Fact]
    public void CatalogKeepsOneContractPerId()
    {
        var first = ValriLioExtensionCatalog.Notification<string>("test.catalog.v1", ValriLioAuthority.Host);
        // Asking again for the same id and payload type returns the very same descriptor object.
        Assert.Same(first.Descriptor, ValriLioExtensionCatalog.Notification<string>("test.catalog.v1", ValriLioAuthority.Host).Descriptor);
        // Reusing the id with another payload type throws rather than creating a second contract.
        Assert.Throws<InvalidOperationException>(() => ValriLioExtensionCatalog.Notification<int>("test.catalog.v1", ValriLioAuthority.Host));
        // Passing true as the third argument is refused with an argument error for this id.
        Assert.Throws<ArgumentException>(() => ValriLioExtensionCatalog.Notification<string>("test.presentation.v1", ValriLioAuthority.Host, true));
        Assert.Throws<ArgumentException>(() => ValriLioExtensionCatalog.Notification<string>(" ", ValriLioAuthority.Local));
        Assert.Throws<ArgumentException>(() => ValriLioExtensionCatalog.RegisterLegacyPoint("test.unknown.v1"));
        // The installed list holds the registered point, and it is not marked modifiable.
        Assert.Contains(ValriLioExtensionCatalog.Installed, point => point.Id == "test.catalog.v1" && !point.Modifiable);
    }

    [Fact]
    public void SettingsConditionsValidateEvaluateAndDescribe()
    {
        var definitions = new Dictionary<string, ValriLioSettingDefinition> { ["hard"] = Setting("hard", "bool"), ["tags"] = Setting("tags", "multienum", "a", "b") };
        var condition = Json("""{"any":[{"key":"hard","op":"eq","value":true},{"key":"tags","op":"contains","value":"b"}]}""");
        // The tree nests any and all groups over leaves made of key, op and value.
        Assert.True(ValriLioSettingsConditions.Validate(condition, definitions));
        // A contains test against z fails validation because z is not among the options a and b.
        Assert.False(ValriLioSettingsConditions.Validate(Json("""{"key":"tags","op":"contains","value":"z"}"""), definitions));
        // An empty any group inside all is rejected.
        Assert.False(ValriLioSettingsConditions.Validate(Json("""{"all":[{"any":[]}]}"""), definitions));
        var values = new Dictionary<string, object> { ["hard"] = false, ["tags"] = new[] { "b" } };
        // hard is false but tags holds b, so the any group is true.
        Assert.True(ValriLioSettingsConditions.Evaluate(condition, definitions, values));
        values["tags"] = Array.Empty<string>();
        // With tags empty, neither branch holds.
        Assert.False(ValriLioSettingsConditions.Evaluate(condition, definitions, values));
        // Describe renders the leaf with the label HARD, the upper-cased key, in quotes, followed
        // by the localized text for on.
        Assert.Equal("“HARD”为 开启", ValriLioSettingsConditions.Describe(Json("""{"key":"hard","op":"eq","value":true}"""), definitions));
    }

    [Fact]
    public void SettingsDraftKeepsBadInputOutOfConditions()
    {
        var level = new ValriLioSettingDefinition { Key = "level", Type = "int", Min = 0, Max = 10 };
        var extra = new ValriLioSettingDefinition { Key = "extra", Type = "bool", VisibleWhen = Json("""{"key":"level","op":"eq","value":3}""") };
        var draft = new ValriLioSettingsDraft(new ValriLioSettingsEditor([level, extra], new Dictionary<string, object> { ["level"] = 3, ["extra"] = false }));
        // A string is accepted as input; parsed to 12, it exceeds Max 10.
        draft.Set("level", "12");
        Assert.True(draft.IsChanged("level"));
        // The error message starts with the out-of-range text.
        Assert.StartsWith("超出允许范围。", draft.Errors["level"]);
        // extra stays visible because the rejected 12 is not used in its condition, which still
        // compares the earlier 3.
        Assert.True(draft.Visible("extra"));
        draft.Set("level", 5);
        Assert.Empty(draft.Errors);
        // 5 is valid, so the condition now sees it and 5 ≠ 3 hides extra.
        Assert.False(draft.Visible("extra"));
        // Only level counts as changed.
        Assert.Equal(1, draft.ChangedCount);
        Assert.Equal(0, draft.Reset("level"));
    }

    [Fact]
    public void ManagementListSearchesAndCountsPendingIdsOnce()
    {
        ValriLioManager.ModEntry Entry(string id, string path, bool enabled, bool loaded) => new()
        {
            Id = id, DisplayName = "Sun " + id, PackagePath = path, HasManifest = true,
            Manifest = new ValriLioManifest { Id = id, Author = "ann" }, Enabled = enabled, Loaded = loaded,
        };
        // alpha and ALPHA differ only in case, and both are enabled but not loaded; beta is
        // enabled and loaded.
        var entries = new[] { Entry("alpha", "a1", true, false), Entry("ALPHA", "a2", true, false), Entry("beta", "b", true, true) };
        var state = new ValriLioPlayerManagementState(entries, Array.Empty<XWValidationIssue>(), orderChanged: true,
            readSettings: _ => new ValriLioSettingsService.PendingState("", false, false, []));
        // The ids that differ only in case are counted once in the pending total.
        Assert.Equal(2, state.PendingCount);
        // The query matches a display-name word and the author in a different case, and it returns
        // both alpha entries under the Pending filter.
        Assert.Equal(2, state.Match("sun ANN", ValriLioPlayerManagementState.Filter.Pending).Count(item => item.Entry.Id.Equals("alpha", StringComparison.OrdinalIgnoreCase)));
        // With an empty query, only the loaded beta counts as running.
        Assert.Single(state.Match("", ValriLioPlayerManagementState.Filter.Running));
    }

    [Fact]
    public void UpdateRequestsBatchAtMostOneHundredIds()
    {
        var loaded = Enumerable.Range(0, 150).Select(index => Mod("mod" + index, postId: "p" + index)).ToList();
        var requests = ValriLioUpdateCheckRequest.Create(loaded);
        // 150 mods are split into one batch of 100 and one of 50.
        Assert.Equal(new[] { 100, 50 }, requests.Select(request => request.ReportedMods.Count));
        // The default filter written into the request body is release; the next line shows that
        // beta is refused as a filter.
        Assert.Equal("release", JsonDocument.Parse(requests[0].Body).RootElement.GetProperty("filter").GetString());
        Assert.Throws<ArgumentException>(() => ValriLioUpdateCheckRequest.Create(loaded, "beta"));
    }

    [Fact]
    public void UpdateResponseNeedsItsFilterUniqueKeysAndANewerVersion()
    {
        var loaded = new List<ModLoader.LoadedMod> { Mod("alpha", postId: "1"), Mod("beta", postId: "2"), Mod("gamma", postId: "3") };
        var inbox = new ValriLioUpdateInbox(() => loaded);
        var request = ValriLioUpdateCheckRequest.Create(loaded).Single();
        // The answer's filter all does not match the release filter the request sent, so it is
        // rejected.
        Assert.False(request.ReportResponse(Json("""{"filter":"all","mods":{"1":{"newVersion":"2.0.0","updateInfo":""}}}"""), inbox));
        // A repeated mod key is rejected, and neither rejected answer put anything in the inbox.
        Assert.False(request.ReportResponse(Json("""{"filter":"release","mods":{"1":{},"1":{}}}"""), inbox));
        Assert.Equal(0, inbox.Count);
        // This answer still returns false, yet alpha's newer 1.3.0 reaches the inbox. beta's 1.2.0
        // only equals the installed version, and gamma's x is not a version.
        Assert.False(request.ReportResponse(Json("""{"filter":"release","mods":{"1":{"newVersion":"1.3.0","updateInfo":"n"},"2":{"newVersion":"1.2.0","updateInfo":""},"3":{"newVersion":"x"}}}"""), inbox));
        var row = Assert.Single(inbox.Snapshot());
        Assert.Equal(("alpha", "1.3.0", "n"), (row.ModId, row.LatestVersion, row.Notes));
    }

    [Fact]
    public void InboxPutsTheHostFirstExceptInModManagement()
    {
        var loaded = new List<ModLoader.LoadedMod> { Mod("alpha") };
        var inbox = new ValriLioUpdateInbox(() => loaded);
        // The host's report uses an empty mod id, and the ftp URL given is not kept as UpdateUrl.
        inbox.ReportHost("1.0.0", "1.1.0", null, "ftp://x", true);
        inbox.ReportOfficial(new XWOfficialModDescriptor(loaded[0], "ann", "alpha", "1.2.0", "Alpha", 0), new ValriLioUpdateNotice("1.3.0"));
        // The default snapshot puts the host row before the mod rows.
        Assert.Equal(new[] { "", "alpha" }, inbox.Snapshot().Select(row => row.ModId));
        Assert.Null(inbox.Snapshot()[0].UpdateUrl);
        // Mod management shows only mod rows, and startup only the host row.
        Assert.Equal("alpha", Assert.Single(inbox.Snapshot(ValriLioUpdateScope.ModManagement)).ModId);
        Assert.Equal("", Assert.Single(inbox.Snapshot(ValriLioUpdateScope.Startup)).ModId);
        loaded.Clear();
        // Pump reads the loaded list again; with alpha gone, one row remains.
        inbox.Pump();
        Assert.Equal(1, inbox.Count);
        // A blank version cannot be normalized.
        Assert.False(ValriLioUpdateInbox.TryNormalize(new ValriLioUpdateNotice(" "), out _, out _));
    }

    [Fact]
    public void OfficialRequestHeadersReplaceOldModHeaders()
    {
        var loaded = new[] { Mod("alpha", author: "a:b"), Mod("Bad Id"), Mod("beta") };
        // The old client-mods header is dropped even though its name is written in lower case, and
        // Accept is kept.
        var request = XWOfficialModUpdateRequest.Create(["Accept:json", "x-dalvevan-client-mods:old"], loaded);
        // Each mod is written as author:id@version, joined by comma and space, with the colon in
        // an author percent-encoded as %3A.
        Assert.Equal(new[] { "Accept:json", "X-DALVEVAN-Client-Mods:a%3Ab:alpha@1.2.0, ann:beta@1.2.0", "X-DALVEVAN-Client-Mods-Length:3" }, request.Headers);
        // The mod whose id contains a space is not reported.
        Assert.Equal(2, request.ReportedMods.Count);
    }

    [Theory]
    [InlineData("(1.2.0,)", "1.2.0", false)]
    [InlineData("(1.2.0,)", "1.2.1", true)]
    [InlineData("[1.0.0,2.0.0)", "2.0.0", false)]
    [InlineData("[1.0.0,2.0.0)", "2.0.0-rc.1", true)]
    [InlineData("[1.0.0]", "1.0.0+build", true)]
    [InlineData("1.5.0", "1.4.9", false)]
    [InlineData("", "0.0.1", true)]
    public void VersionRangesMatch(string range, string version, bool expected)
        => Assert.Equal(expected, ValriLioLoadPlanVersion.Matches(new ValriLioDependency { VersionRange = range }, version));

    [Fact]
    public void CapabilityReportFlagsOnlyInstalledHooks()
    {
        var report = ValriLioCapabilities.Create(false, true, [ValriLioHookPoints.UiMount.Id], true);
        // A capability can be verified without being supported.
        Assert.False(report.Supports("isolated-assemblies-v1"));
        Assert.True(report.IsVerified("isolated-assemblies-v1"));
        Assert.True(report.Supports(ValriLioHookPoints.UiMount.Id) && report.IsVerified(ValriLioHookPoints.UiMount.Id));
        // PlantCost is not in the installed hook list passed in, so it is not supported.
        Assert.False(report.Supports(ValriLioHookPoints.PlantCost.Id));
        // The card cost point is supported without being verified.
        Assert.True(report.Supports(ValriLioCardPoints.Cost.Id) && !report.IsVerified(ValriLioCardPoints.Cost.Id));
        Assert.False(report.Supports("no-such-capability"));
    }

    [Fact]
    public void AssemblyMetadataReadsAManagedDllFromAPackage()
    {
        string dll = typeof(FactAttribute).Assembly.Location;
        // The test reads xunit.core's own assembly file, so it needs no fixture.
        var direct = ValriLioAssemblyMetadata.Read(dll);
        Assert.Equal("xunit.core", direct.SimpleName);
        // The hash is the lower-case hex SHA-256 of the raw file bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dll))).ToLowerInvariant(), direct.Sha256);
        // References come back already in ordinal order.
        Assert.Equal(direct.References.OrderBy(name => name, StringComparer.Ordinal), direct.References);
        Assert.Equal("", direct.HostFieldCompatibilityError);
        string package = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pmod");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(dll, "Runtime/ModAssembly.dll");
            archive.CreateEntryFromFile(dll, "Runtime/Dependencies/xunit.core.dll");
        }
        // Of the two copies in the package, only the entry at Runtime/ModAssembly.dll is returned;
        // the copy under Dependencies is not.
        var read = Assert.Single(ValriLioAssemblyMetadata.ReadPackage(package));
        Assert.Equal(("Runtime/ModAssembly.dll", direct.Identity), (read.Value.Path, read.Value.Identity));
        File.Delete(package);
    }

    [Fact]
    public async System.Threading.Tasks.Task UpdateSenderReportsTheStubPortalsAnswer()
    {
        // The search climbs from the test output folder toward the root until it finds
        // stubs/update_portal.py.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "update_portal.py"))) root = Path.GetDirectoryName(root)!;
        string latest = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // The key 12345 is the default post id that Mod gives alpha.
        File.WriteAllText(latest, """{"12345":{"newVersion":"1.4.0","updateInfo":"notes"}}""");
        // Port 0 lets the system pick a free port. The script prints its address on the first
        // output line, and the last word of that line is taken as the endpoint.
        using var portal = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "update_portal.py")}\" --port 0 --latest \"{latest}\"") { RedirectStandardOutput = true })!;
        try
        {
            string endpoint = portal.StandardOutput.ReadLine()!.Split(' ').Last();
            Assert.StartsWith("http://127.0.0.1:", endpoint);
            var loaded = new List<ModLoader.LoadedMod> { Mod("alpha") };
            var inbox = new ValriLioUpdateInbox(() => loaded);
            using var client = new HttpClient();
            // SendAsync returns 1 for the single update it placed in the inbox.
            Assert.Equal(1, await ValriLioUpdateSender.SendAsync(ValriLioUpdateCheckRequest.Create(loaded), inbox, client, endpoint));
            Assert.Equal(("alpha", "1.4.0"), (inbox.Snapshot().Single().ModId, inbox.Snapshot().Single().LatestVersion));
        }
        finally
        {
            // The server is killed and the temporary file deleted even when an assertion fails.
            portal.Kill();
            File.Delete(latest);
        }
    }
}
