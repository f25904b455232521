/*
 * Checks that a JSON manifest of shared character dependency paths matches the current character
 * registry, then returns the manifest's path list. ReadSharedPaths checks the schema version and
 * the use-count threshold. It then rebuilds the sorted, resolved scene path list through
 * GetResolvedCharacterScenePaths and compares the manifest's scene count and registry signature
 * against it. The signature is a SHA-256 hex string from ComputeRegistrySignature. Only then does
 * it validate and return the sharedPaths array. Each failed check throws InvalidOperationException
 * rather than returning a partial list, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Godot;
using Godot.Collections;

/// <summary>
/// Validates the startup shared dependency manifest for character scenes.
/// 启动期只允许使用与当前角色注册表签名完全匹配的提示清单。
/// </summary>
public static class CharacterSharedDependencyManifest
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// The manifest must record exactly this threshold; the code here only compares it and does not
    /// apply it to any count.
    /// </summary>
    public const int MinimumUseCount = 8;
    public const string ResourcePath = "res://Asset/Config/Character/CharacterSharedDependencies.json";

    /// <summary>
    /// Reads stable character scene paths from the registry without instantiating node scripts.
    /// 仅解析已登记角色场景。
    /// </summary>
    public static List<string> GetResolvedCharacterScenePaths(Json characterRegistry)
    {
        if (characterRegistry == null || characterRegistry.Data.VariantType != Variant.Type.Dictionary)
            throw new InvalidOperationException("CharacterResource.json is unavailable or is not a JSON object.");

        Dictionary registry = characterRegistry.Data.AsGodotDictionary();
        List<string> scenePaths = new List<string>(registry.Count);
        // Entries with no Scene key or a blank Scene are skipped, so they add nothing to the scene
        // count or the signature. An entry that is not an object throws instead.
        foreach (Variant key in registry.Keys)
        {
            string characterName = key.AsString();
            Variant entryVariant = registry[key];
            if (entryVariant.VariantType != Variant.Type.Dictionary)
                throw new InvalidOperationException("Character registry entry is not an object: " + characterName);

            Dictionary entry = entryVariant.AsGodotDictionary();
            if (!entry.TryGetValue("Scene", out Variant sceneVariant))
                continue;

            string rawPath = sceneVariant.AsString();
            if (string.IsNullOrWhiteSpace(rawPath))
                continue;

            string resolvedPath = ProjectResourceUidCache.ResolveResourcePath(rawPath);
            if (string.IsNullOrWhiteSpace(resolvedPath) || !resolvedPath.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Character registry Scene cannot be resolved: " + characterName + " -> " + rawPath);

            // Backslashes become forward slashes, so the signature does not depend on separator
            // style.
            scenePaths.Add(resolvedPath.Replace('\\', '/'));
        }

        // Sorting makes the list, and so the signature, independent of registry key order. Because
        // the comparison ignores case, paths differing only in case may sort either way relative
        // to each other.
        scenePaths.Sort(StringComparer.OrdinalIgnoreCase);
        return scenePaths;
    }

    public static string ComputeRegistrySignature(IReadOnlyList<string> scenePaths)
    {
        if (scenePaths == null)
            throw new ArgumentNullException(nameof(scenePaths));

        StringBuilder buffer = new StringBuilder(scenePaths.Count * 96);
        for (int i = 0; i < scenePaths.Count; i++)
        {
            buffer.Append(scenePaths[i]);
            buffer.Append('\n');
        }

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(buffer.ToString()));
        // Convert.ToHexString yields 64 uppercase hex characters. The manifest's registrySignature
        // is compared ordinally, so it must use the same case.
        return Convert.ToHexString(hash);
    }

    public static List<string> ReadSharedPaths(Json manifestResource, Json characterRegistry)
    {
        if (manifestResource == null || manifestResource.Data.VariantType != Variant.Type.Dictionary)
            throw new InvalidOperationException("Character shared dependency manifest is unavailable: " + ResourcePath);

        Dictionary manifest = manifestResource.Data.AsGodotDictionary();
        int schemaVersion = ReadRequiredInt(manifest, "schemaVersion");
        if (schemaVersion != SchemaVersion)
            throw new InvalidOperationException($"Character shared dependency manifest schema mismatch: actual={schemaVersion}, expected={SchemaVersion}.");

        int minimumUseCount = ReadRequiredInt(manifest, "minimumUseCount");
        if (minimumUseCount != MinimumUseCount)
            throw new InvalidOperationException($"Character shared dependency threshold mismatch: actual={minimumUseCount}, expected={MinimumUseCount}.");

        // The count is compared before the signature, so a change in the number of scenes reports
        // the count error rather than the stale-signature error.
        List<string> currentScenePaths = GetResolvedCharacterScenePaths(characterRegistry);
        int currentSceneCount = ReadRequiredInt(manifest, "characterSceneCount");
        if (currentSceneCount != currentScenePaths.Count)
            throw new InvalidOperationException($"Character shared dependency scene count mismatch: actual={currentSceneCount}, expected={currentScenePaths.Count}. Refresh Adobe Atlas before running the game.");

        string actualSignature = ReadRequiredString(manifest, "registrySignature");
        string expectedSignature = ComputeRegistrySignature(currentScenePaths);
        if (!string.Equals(actualSignature, expectedSignature, StringComparison.Ordinal))
            throw new InvalidOperationException("Character shared dependency registry signature is stale. Refresh Adobe Atlas before running the game.");

        if (!manifest.TryGetValue("sharedPaths", out Variant sharedPathsVariant) || sharedPathsVariant.VariantType != Variant.Type.Array)
            throw new InvalidOperationException("Character shared dependency manifest has no sharedPaths array.");

        Godot.Collections.Array sharedPathsArray = sharedPathsVariant.AsGodotArray();
        List<string> paths = new List<string>(sharedPathsArray.Count);
        // Starting empty makes the first path skip the order check.
        string previousPath = string.Empty;
        foreach (Variant pathVariant in sharedPathsArray)
        {
            // Separators are normalized before validation, so the error message shows the
            // normalized path.
            string path = pathVariant.AsString().Replace('\\', '/');
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Character shared dependency manifest contains an invalid path: " + path);
            if (!string.IsNullOrEmpty(previousPath) && StringComparer.OrdinalIgnoreCase.Compare(previousPath, path) >= 0)
                throw new InvalidOperationException("Character shared dependency manifest paths are not strictly sorted and unique: " + path);

            paths.Add(path);
            previousPath = path;
        }

        return paths;
    }

    /// <summary>
    /// Only presence is checked here. The value is converted with AsInt32, and the caller compares
    /// it against the expected constant.
    /// </summary>
    private static int ReadRequiredInt(Dictionary data, string key)
    {
        if (!data.TryGetValue(key, out Variant value))
            throw new InvalidOperationException("Character shared dependency manifest is missing " + key + ".");

        return value.AsInt32();
    }

    private static string ReadRequiredString(Dictionary data, string key)
    {
        if (!data.TryGetValue(key, out Variant value))
            throw new InvalidOperationException("Character shared dependency manifest is missing " + key + ".");

        string text = value.AsString();
        // Whitespace-only text counts as missing, so a blank signature fails here before any hash
        // comparison.
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("Character shared dependency manifest property is empty: " + key);

        return text;
    }
}
