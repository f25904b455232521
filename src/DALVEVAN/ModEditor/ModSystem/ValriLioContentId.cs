/*
 * Names one content entry by provider mod, category and key, normalizing each part on construction
 * so that equal inputs compare equal. An empty provider marks built-in content. Mod content gets a
 * runtime key with the prefix "mod/{provider}/" added.
 */
using System;
using System.Linq;
using Godot;
using ZLogger;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed record ValriLioContentId
{
    public string ProviderModId { get; }
    public string Category { get; }
    public string Key { get; }

    /// <summary>
    /// Trimming happens first, so a provider of only spaces also counts as built-in.
    /// </summary>
    public bool IsBuiltIn => ProviderModId.Length == 0;
    /// <summary>
    /// Banning slashes in the provider and a leading "mod/" in the key stops a built-in key from
    /// matching a mod key's runtime form.
    /// </summary>
    public bool IsValid => Category.Length > 0 && Key.Length > 0 && !ProviderModId.Contains('/') && !ProviderModId.Contains('\\') && !Key.StartsWith("mod/", StringComparison.Ordinal);
    /// <summary>
    /// Example: provider " MyMod ", key "sword" gives "mod/mymod/sword", while a built-in "sword"
    /// stays "sword".
    /// </summary>
    public string RuntimeKey => IsBuiltIn ? Key : $"mod/{ProviderModId}/{Key}";

    public ValriLioContentId(string providerModId, string category, string key)
    {
        ProviderModId = (providerModId ?? "").Trim().ToLowerInvariant();
        Category = ValriLioRuntimeRegistry.NormalizeCategory((category ?? "").Trim());
        // The key is trimmed but its case is kept, unlike the provider.
        Key = (key ?? "").Trim();
    }

    public static bool TryCreate(string providerModId, string category, string key, out ValriLioContentId identity)
    {
        identity = new ValriLioContentId(providerModId, category, key);
        // Only mod-provided, valid identities succeed. The identity is still returned on failure.
        return !identity.IsBuiltIn && identity.IsValid;
    }

    public override string ToString() => $"{(IsBuiltIn ? "builtin" : ProviderModId)}:{Category}/{Key}";
}
