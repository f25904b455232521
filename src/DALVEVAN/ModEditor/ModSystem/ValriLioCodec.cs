/*
 * Holds the three operations a stored value of type T needs: turning it into bytes, reading it
 * back from bytes, and checking whether it is acceptable. The constructor rejects any null
 * delegate.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed class ValriLioCodec<T>
{
    public Func<T, byte[]> Encode { get; }
    public Func<ReadOnlyMemory<byte>, T> Decode { get; }
    public Func<T, bool> Validate { get; }

    public ValriLioCodec(Func<T, byte[]> encode, Func<ReadOnlyMemory<byte>, T> decode, Func<T, bool> validate)
    {
        Encode = encode ?? throw new ArgumentNullException(nameof(encode));
        Decode = decode ?? throw new ArgumentNullException(nameof(decode));
        Validate = validate ?? throw new ArgumentNullException(nameof(validate));
    }

    /// <summary>
    /// Builds a codec that writes T as UTF-8 JSON using the given type metadata and reads it back
    /// from the byte span. Validation stays caller-supplied.
    /// </summary>
    public static ValriLioCodec<T> Json(JsonTypeInfo<T> metadata, Func<T, bool> validate)
        => new(value => JsonSerializer.SerializeToUtf8Bytes(value, metadata), bytes => JsonSerializer.Deserialize(bytes.Span, metadata)!, validate);
}
