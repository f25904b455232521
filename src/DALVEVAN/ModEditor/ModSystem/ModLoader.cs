/*
 * Turns the installed packages into running mods and keeps the result of each in the static Loaded
 * list. LoadApplied lists the entries and lets Plan keep the enabled ones in order whose
 * dependencies are already planned. Each rejected entry is recorded with its reason. Each planned
 * package has its assemblies extracted to a cache folder keyed by id and hash, is loaded into a
 * ModLoadContext, and has its entry type's Initialize invoked. TryReadPackageMetadata checks a
 * package without loading it, and TryInstantiateEffectiveCharacter looks up characters that
 * running mods registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using DALVEVAN.ModEditor.ScriptEditor;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Loads the enabled packages, in the player's order, into one runtime session: each mod's
/// Runtime/ModAssembly.dll and Runtime/Dependencies/*.dll go into a load context of its own, then
/// the manifest's entry type gets Initialize(ValriLioRuntimeContext). A mod whose dependencies are
/// missing or whose start throws is left out and reported.
/// </summary>
public static class ModLoader
{
    /// <summary>
    /// One result per package LoadApplied considered, either started or refused.
    /// </summary>
    public sealed class LoadedMod
    {
        public ValriLioManifest Manifest { get; init; } = null!;
        public string LoadedId => Manifest.Id;
        public string LoadedVersion => Manifest.Version;
        public string PackagePath { get; init; } = "";
        public string PackageSha256 { get; init; } = "";
        /// <summary>True once the mod started; false with Failure telling why it did not.</summary>
        public bool Applied { get; init; }
        public string Failure { get; init; } = "";
    }

    /// <summary>
    /// owner is the manifest id, which CharacterComponentRuntimeTypeRegistry reads through Owner to
    /// map a type back to its mod; root is the extracted cache folder.
    /// </summary>
    internal sealed class ModLoadContext(string owner, string root) : AssemblyLoadContext("mod:" + owner, isCollectible: true)
    {
        internal string Owner => owner;

        protected override Assembly? Load(AssemblyName name)
        {
            // For example, a reference to an assembly named Foo resolves to
            // root/Dependencies/Foo.dll when that file was extracted; returning null lets the
            // default context resolve it.
            string path = System.IO.Path.Combine(root, "Dependencies", name.Name + ".dll");
            // The game's own assemblies (GodotSharp, the game) come from the default context.
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }

    /// <summary>
    /// Static, and cleared at the start of each LoadApplied; rejected entries are added before the
    /// planned ones.
    /// </summary>
    private static readonly List<LoadedMod> Loaded = [];

    public static IReadOnlyList<LoadedMod> GetLoadedMods() => Loaded.AsReadOnly();

    /// <summary>
    /// The checks run in order: manifest present and deserializable, author, id and version valid,
    /// runtime API supported, and Runtime/ModAssembly.dll present without a host field
    /// compatibility error. The outs get defaults first so every false return leaves them defined.
    /// Only the listed exception types become a diagnostic; any other exception propagates.
    /// </summary>
    public static bool TryReadPackageMetadata(string path, out ValriLioManifest manifest,
        out IReadOnlyDictionary<string, ValriLioAssemblyMetadata> assemblies, out ValriLioLoadingPresentation? loading,
        out string diagnostic, bool computeHash, out string packageSha256)
    {
        manifest = null!;
        assemblies = new Dictionary<string, ValriLioAssemblyMetadata>();
        loading = null;
        packageSha256 = "";
        try
        {
            // The archive is closed before ReadPackage opens the same path again.
            using (var archive = ZipFile.OpenRead(path))
            {
                var entry = archive.GetEntry("manifest.json") ?? throw new InvalidDataException("安装包缺少 manifest.json。");
                using var stream = entry.Open();
                manifest = JsonSerializer.Deserialize<ValriLioManifest>(stream) ?? throw new InvalidDataException("manifest.json 为空。");
            }
            if (!ValriLioMetadataValidation.TryValidate(manifest.Author, manifest.Id, manifest.Version, out diagnostic)) return false;
            if (!ValriLioRuntimeApi.IsSupported(manifest.RuntimeApi)) { diagnostic = $"不支持的运行时 API 版本 {manifest.RuntimeApi}。"; return false; }
            assemblies = ValriLioAssemblyMetadata.ReadPackage(path);
            var main = assemblies.Values.FirstOrDefault(item => item.Path == "Runtime/ModAssembly.dll");
            if (main is null) { diagnostic = "安装包缺少 Runtime/ModAssembly.dll。"; return false; }
            if (main.HostFieldCompatibilityError.Length > 0) { diagnostic = main.HostFieldCompatibilityError; return false; }
            loading = manifest.Loading?.Clone();
            if (computeHash)
            {
                using var file = File.OpenRead(path);
                // The SHA-256 of the whole file is 32 bytes, which gives 64 lowercase hex
                // characters.
                packageSha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
            }
            diagnostic = "";
            return true;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or BadImageFormatException or UnauthorizedAccessException)
        {
            diagnostic = "安装包无法读取：" + error.Message;
            return false;
        }
    }

    /// <summary>Keeps the enabled entries whose dependencies load before them in a matching version.</summary>
    internal static List<ValriLioManager.ModEntry> Plan(IEnumerable<ValriLioManager.ModEntry> enabled, Dictionary<string, string> rejected)
    {
        var plan = new List<ValriLioManager.ModEntry>();
        foreach (var entry in enabled)
        {
            var missing = entry.Manifest!.Dependencies.FirstOrDefault(dependency => !plan.Any(item =>
                string.Equals(item.Id, dependency.Id, StringComparison.OrdinalIgnoreCase) && ValriLioLoadPlanVersion.Matches(dependency, item.Version)));
            if (plan.Any(item => string.Equals(item.Id, entry.Id, StringComparison.OrdinalIgnoreCase))) rejected[entry.Id] = "同一 Mod ID 已安装多个安装包。";
            else if (missing is not null) rejected[entry.Id] = $"缺少依赖 {missing.Id} {missing.VersionRange}".TrimEnd() + "（需在本 Mod 之前加载）。";
            else plan.Add(entry);
        }
        return plan;
    }

    /// <summary>Runs once at game start, before the main menu.</summary>
    public static void LoadApplied()
    {
        string directory = ValriLioManager.ModsDirectory;
        Directory.CreateDirectory(directory);
        // This runs before List is called.
        ValriLioInstallTransaction.ApplyPendingDeletes(directory);
        var rejected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entries = ValriLioManager.List();
        var plan = Plan(entries.Where(entry => entry.Enabled && !entry.PendingDelete && entry.HasManifest), rejected);
        Loaded.Clear();
        // These entries get a LoadedMod whose Applied is false, with the rejection reason as
        // Failure.
        foreach (var entry in entries.Where(entry => rejected.ContainsKey(entry.Id)))
            Loaded.Add(new LoadedMod { Manifest = entry.Manifest!, PackagePath = entry.PackagePath, PackageSha256 = entry.PackageSha256, Failure = rejected[entry.Id] });
        // The session is begun with the whole plan and frozen only after every planned mod has
        // run, and each mod starts after the dependencies planned before it.
        var session = ValriLioRuntimeSession.Begin(plan);
        foreach (var entry in plan) Loaded.Add(Load(session, entry));
        session.Freeze();
        ValriLioUpdateSender.Start(ValriLioUpdateInbox.Shared);
    }

    private static LoadedMod Load(ValriLioRuntimeSession session, ValriLioManager.ModEntry entry)
    {
        var manifest = entry.Manifest!;
        string root = ProjectSettings.GlobalizePath($"user://mod_cache/{manifest.Id}/{entry.PackageSha256[..16]}");
        // Read before the try so that the failure path can pass the same values to MarkApplied.
        var values = ValriLioSettingsService.ReadSaved(manifest, out _);
        try
        {
            using (var archive = ZipFile.OpenRead(entry.PackagePath))
                foreach (var file in archive.Entries.Where(file => file.FullName.Replace('\\', '/') is var name
                    && (name == "Runtime/ModAssembly.dll" || name.StartsWith("Runtime/Dependencies/", StringComparison.Ordinal) && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))))
                {
                    // Stripping "Runtime/" puts Runtime/Dependencies/X.dll at
                    // root/Dependencies/X.dll, the path ModLoadContext.Load probes; files that
                    // already exist are kept rather than overwritten.
                    string target = System.IO.Path.Combine(root, file.FullName.Replace('\\', '/')["Runtime/".Length..]);
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                    if (!File.Exists(target)) file.ExtractToFile(target);
                }
            var context = new ModLoadContext(manifest.Id, root);
            var assembly = context.LoadFromAssemblyPath(System.IO.Path.Combine(root, "ModAssembly.dll"));
            var runtime = session.CreateContext(manifest, root, context);
            runtime.Settings = values;
            // GetType with throwOnError true throws when the entry type is absent. Initialize must
            // be public, static and take exactly one ValriLioRuntimeContext, and both failures
            // land in the catch below.
            var start = assembly.GetType(manifest.Entry, true)!.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, [typeof(ValriLioRuntimeContext)])
                ?? throw new MissingMethodException(manifest.Entry, "Initialize");
            // The using ends the owner scope even when Initialize throws.
            using (session.EnterOwnerReflection(manifest.Id))
                start.Invoke(null, [runtime]);
            ValriLioSettingsService.MarkApplied(manifest, entry.PackageSha256, values, false);
            return new LoadedMod { Manifest = manifest, PackagePath = entry.PackagePath, PackageSha256 = entry.PackageSha256, Applied = true };
        }
        catch (Exception error)
        {
            // Invoke wraps the mod's exception in TargetInvocationException; unwrapping it and
            // taking the base exception reports the mod's own innermost message.
            string message = (error is TargetInvocationException { InnerException: { } inner } ? inner : error).GetBaseException().Message;
            // The failed mod's owner is removed from the session before the next planned entry
            // loads; MarkApplied gets true here and false on success.
            session.RemoveOwner(manifest.Id);
            ValriLioSettingsService.MarkApplied(manifest, entry.PackageSha256, values, true);
            GD.PushWarning($"[Mod:{manifest.Id}] 加载失败：{message}");
            return new LoadedMod { Manifest = manifest, PackagePath = entry.PackagePath, PackageSha256 = entry.PackageSha256, Failure = message };
        }
    }

    /// <summary>A character that a mod registers under the name replaces the game's scene; false when none does.</summary>
    public static bool TryInstantiateEffectiveCharacter(string name, out TowerDefenseCharacter character, out string error)
    {
        character = null;
        error = "";
        // A false return with an empty error means no mod registered this name.
        if (!ValriLioRuntimeRegistry.TryResolve("character", name, out var registration)) return false;
        try
        {
            // A registration that is not a PackedScene gives null and the message below; a scene
            // whose root is not a TowerDefenseCharacter throws from Instantiate and is caught.
            character = (registration.Value as PackedScene)?.Instantiate<TowerDefenseCharacter>();
            if (character is null) error = $"Mod {registration.OwnerMod} 注册的角色不是角色场景。";
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
        return character is not null;
    }
}
