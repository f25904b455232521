/*
 * Saves and loads each mod's data under versioned keys. Every service joins a static list when
 * created; FreezeAll marks all of them frozen, after which Define throws, and GetSchemaSignatures
 * reads the keys of every service for an owner. Save validates the value, encodes it and writes a
 * JSON envelope carrying the key's version. TryLoad reads that envelope, runs Migrate when it is
 * older, then decodes and validates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// A mod's saved data: named, versioned keys defined while the mod starts, stored as envelopes in
/// user://mod_data/&lt;mod&gt;/&lt;name&gt;.json. Older versions go through the key's Migrate.
/// </summary>
public sealed class ValriLioDataService
{
    private static readonly List<ValriLioDataService> Services = [];
    private readonly Dictionary<string, int> _keys = new(StringComparer.Ordinal);
    private readonly string _owner;
    private bool _frozen;

    internal ValriLioDataService(string owner)
    {
        // The owner as returned here names the storage folder and is what GetSchemaSignatures
        // compares, ignoring case.
        _owner = ValriLioSelectionState.Owner(owner);
        Services.Add(this);
    }

    internal static void FreezeAll()
    {
        foreach (var service in Services) service._frozen = true;
    }

    /// <summary>
    /// A key "scores" at version 2 yields "data", NUL, "scores", NUL, "2", one entry per key across
    /// all of the owner's services.
    /// </summary>
    internal static IEnumerable<string> GetSchemaSignatures(string owner)
        => Services.Where(service => string.Equals(service._owner, owner, StringComparison.OrdinalIgnoreCase))
            .SelectMany(service => service._keys.Select(key => $"data\0{key.Key}\0{key.Value}")).ToArray();

    public ValriLioDataKey<T> Define<T>(string name, int version, ValriLioCodec<T> codec, Func<int, ReadOnlyMemory<byte>, byte[]>? migrate = null)
    {
        if (_frozen) throw new InvalidOperationException("Mod 数据结构已冻结。");
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || version < 1)
            throw new ArgumentException("A file-safe name and a positive version are required.", nameof(name));
        // Dictionary.Add throws ArgumentException when the name is already defined on this
        // service.
        _keys.Add(name, version);
        return new ValriLioDataKey<T> { Service = this, Codec = codec ?? throw new ArgumentNullException(nameof(codec)), Migrate = migrate, Name = name, Version = version };
    }

    private string PathOf<T>(ValriLioDataKey<T> key) => Godot.ProjectSettings.GlobalizePath($"user://mod_data/{_owner}/{key.Name}.json");

    public void Save<T>(ValriLioDataKey<T> key, T value)
    {
        // A key defined on another service is refused even if its name matches.
        if (!ReferenceEquals(key.Service, this) || !key.Codec.Validate(value)) throw new ArgumentException("Invalid data for " + key.Name);
        string path = PathOf(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new ValriLioDataEnvelope { Version = key.Version, Payload = key.Codec.Encode(value) }));
    }

    /// <summary>False when nothing is stored, the stored version is newer, or the value fails validation.</summary>
    public bool TryLoad<T>(ValriLioDataKey<T> key, out T value)
    {
        value = default!;
        string path = PathOf(key);
        if (!ReferenceEquals(key.Service, this) || !File.Exists(path)) return false;
        var envelope = JsonSerializer.Deserialize<ValriLioDataEnvelope>(File.ReadAllText(path));
        // Example: a stored version of 3 with a key at version 2 returns false, and a stored
        // version of 1 with a key at version 3 returns false unless Migrate is set.
        if (envelope is null || envelope.Version > key.Version || envelope.Version < key.Version && key.Migrate is null) return false;
        // Migrate gets the stored version and payload once and must return bytes in the key's
        // current version.
        byte[] payload = envelope.Version < key.Version ? key.Migrate!(envelope.Version, envelope.Payload) : envelope.Payload;
        value = key.Codec.Decode(payload);
        // The decoded value stays in the out parameter even when validation fails.
        return key.Codec.Validate(value);
    }
}
