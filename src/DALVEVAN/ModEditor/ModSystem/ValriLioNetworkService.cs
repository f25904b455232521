/*
 * Records the network message names, versions and kinds that each mod defines, and keeps every
 * service it creates in one static list. Define works only until FreezeAll runs; after that the
 * schema is fixed. GetSchemaSignatures turns one owner's definitions into strings whose parts are
 * separated by NUL characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// A mod's network messages: defined while the mod starts, so every peer with the same mods has
/// the same schema (it is part of the mod's resolution hash).
/// </summary>
public sealed class ValriLioNetworkService
{
    private static readonly List<ValriLioNetworkService> Services = [];
    private readonly Dictionary<string, (int Version, ValriLioMessageKind Kind)> _messages = new(StringComparer.Ordinal);
    private readonly string _owner;
    private bool _frozen;

    internal ValriLioNetworkService(string owner)
    {
        // The owner is stored trimmed and lower-cased, and a blank id throws.
        _owner = ValriLioSelectionState.Owner(owner);
        Services.Add(this);
    }

    internal static void FreezeAll()
    {
        foreach (var service in Services) service._frozen = true;
    }

    internal static IEnumerable<string> GetSchemaSignatures(string owner)
        => Services.Where(service => string.Equals(service._owner, owner, StringComparison.OrdinalIgnoreCase))
            .SelectMany(service => service._messages.Select(item => $"message\0{item.Key}\0{item.Value.Version}\0{item.Value.Kind}")).ToArray();

    public ValriLioMessage<T> Define<T>(string name, int version, ValriLioMessageKind kind, ValriLioCodec<T> codec)
    {
        // Freezing affects every service at once, because FreezeAll walks the shared list.
        if (_frozen) throw new InvalidOperationException("Mod 网络结构已冻结。");
        if (string.IsNullOrWhiteSpace(name) || version < 1) throw new ArgumentException("A name and a positive version are required.", nameof(name));
        // Add throws when the same name is defined twice on one service; names are compared
        // ordinally, so case matters.
        _messages.Add(name, (version, kind));
        return new ValriLioMessage<T> { Service = this, Codec = codec ?? throw new ArgumentNullException(nameof(codec)), Name = name, Version = version, Kind = kind };
    }
}
