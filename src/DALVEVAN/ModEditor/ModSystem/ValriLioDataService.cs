/*
 * Declares a typed key that ties a named, versioned data entry to its service, codec and optional
 * migration delegate, plus an envelope that stores a version number beside raw payload bytes.
 */
using System;
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Godot;
using ZLogger;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed class ValriLioDataKey<T>
{
    internal ValriLioDataService Service = null!;
    internal ValriLioCodec<T> Codec = null!;
    /// <summary>
    /// Null when no migration delegate is attached to this key.
    /// </summary>
    internal Func<int, ReadOnlyMemory<byte>, byte[]>? Migrate;
    public string Name { get; internal init; } = null!;
    public int Version { get; internal init; }
}

internal sealed class ValriLioDataEnvelope
{
    public int Version { get; set; }
    public byte[] Payload { get; set; } = null!;
}
