// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Klukule.IO;

/// <summary>An immutable run of UTF-8 bytes (a view into a byte array). JSON writes and reads it as a string.</summary>
[JsonConverter(typeof(Utf8StringJsonConverter))]
public readonly struct Utf8String : IEquatable<Utf8String>
{
    private readonly byte[]? _buffer;
    private readonly int _offset;

    private Utf8String(byte[] buffer, int offset, int length)
    {
        _buffer = buffer;
        _offset = offset;
        Length = length;
    }

    public Utf8String(string text) : this(Encoding.UTF8.GetBytes(text), 0, 0)
    {
        Length = _buffer!.Length;
    }

    public static Utf8String Empty => default;

    /// <summary>Length in bytes.</summary>
    public int Length { get; }

    internal byte this[int index] => _buffer![_offset + index];

    /// <summary>Byte index of the last occurrence of the ASCII character <paramref name="c"/>, -1 if none.</summary>
    public int LastIndexOf(char c)
    {
        if (c > 0x7F)
            throw new ArgumentException("Only ASCII characters can be searched for", nameof(c));
        if (Length == 0)
            return -1;
        var index = Array.LastIndexOf(_buffer!, (byte)c, _offset + Length - 1, Length);
        return index < 0 ? -1 : index - _offset;
    }

    public Utf8String Slice(int start) => Slice(start, Length - start);

    public Utf8String Slice(int start, int length)
    {
        if (start < 0 || length < 0 || start + length > Length)
            throw new ArgumentOutOfRangeException(nameof(start));
        return length == 0 ? Empty : new Utf8String(_buffer!, _offset + start, length);
    }

    public bool StartsWith(Utf8String other, Utf8StringComparer comparer)
        => other.Length <= Length && comparer.Equals(Slice(0, other.Length), other);

    public bool EndsWith(Utf8String other, Utf8StringComparer comparer)
        => other.Length <= Length && comparer.Equals(Slice(Length - other.Length), other);

    public static Utf8String operator +(Utf8String a, Utf8String b)
    {
        if (a.Length == 0)
            return b;
        if (b.Length == 0)
            return a;
        var buffer = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a._buffer!, a._offset, buffer, 0, a.Length);
        Buffer.BlockCopy(b._buffer!, b._offset, buffer, a.Length, b.Length);
        return new Utf8String(buffer, 0, buffer.Length);
    }

    public static implicit operator Utf8String(string text) => new(text);

    public override string ToString() => Length == 0 ? "" : Encoding.UTF8.GetString(_buffer!, _offset, Length);

    public bool Equals(Utf8String other) => Utf8StringComparer.Ordinal.Equals(this, other);

    public override bool Equals(object? obj) => obj is Utf8String other && Equals(other);

    public override int GetHashCode() => Utf8StringComparer.Ordinal.GetHashCode(this);

    public static bool operator ==(Utf8String a, Utf8String b) => a.Equals(b);

    public static bool operator !=(Utf8String a, Utf8String b) => !a.Equals(b);

    private sealed class Utf8StringJsonConverter : JsonConverter<Utf8String>
    {
        public override Utf8String Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(reader.GetString() ?? "");

        public override void Write(Utf8JsonWriter writer, Utf8String value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}

/// <summary>Compares Utf8Strings by their bytes, optionally folding ASCII letters.</summary>
public sealed class Utf8StringComparer : IEqualityComparer<Utf8String>
{
    private readonly bool _ignoreCase;

    private Utf8StringComparer(bool ignoreCase)
    {
        _ignoreCase = ignoreCase;
    }

    public static Utf8StringComparer Ordinal { get; } = new(false);

    public static Utf8StringComparer OrdinalIgnoreCase { get; } = new(true);

    public bool Equals(Utf8String x, Utf8String y)
    {
        if (x.Length != y.Length)
            return false;
        for (var i = 0; i < x.Length; i++)
        {
            if (Fold(x[i]) != Fold(y[i]))
                return false;
        }
        return true;
    }

    public int GetHashCode(Utf8String value)
    {
        unchecked
        {
            // FNV-1a
            var hash = (int)2166136261;
            for (var i = 0; i < value.Length; i++)
                hash = (hash ^ Fold(value[i])) * 16777619;
            return hash;
        }
    }

    private byte Fold(byte b) => _ignoreCase && b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b + 32) : b;
}
