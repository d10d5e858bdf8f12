// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Klukule.IO;

/// <summary>A 160-bit SHA-1 hash; default(KHash) is Zero. JSON writes and reads it as its hex text.</summary>
[JsonConverter(typeof(KHashJsonConverter))]
public readonly struct KHash : IEquatable<KHash>
{
    // The 20 bytes, big-endian: bytes 0-7, 8-15 and 16-19.
    private readonly ulong _a;
    private readonly ulong _b;
    private readonly uint _c;

    private KHash(ulong a, ulong b, uint c)
    {
        _a = a;
        _b = b;
        _c = c;
    }

    public static KHash Zero => default;

    /// <summary>SHA-1 of the UTF-8 bytes of <paramref name="text"/>.</summary>
    public static KHash Compute(string text)
    {
        byte[] digest;
        using (var sha1 = SHA1.Create())
            digest = sha1.ComputeHash(Encoding.UTF8.GetBytes(text));

        ulong a = 0, b = 0;
        uint c = 0;
        for (var i = 0; i < 8; i++)
        {
            a = a << 8 | digest[i];
            b = b << 8 | digest[i + 8];
        }
        for (var i = 16; i < 20; i++)
            c = c << 8 | digest[i];
        return new KHash(a, b, c);
    }

    /// <summary>Reads the 40 hex digits ToString() writes.</summary>
    public static KHash Parse(string text)
    {
        if (text.Length != 40
            || !ulong.TryParse(text.Substring(0, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var a)
            || !ulong.TryParse(text.Substring(16, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var b)
            || !uint.TryParse(text.Substring(32, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var c))
            throw new FormatException($"'{text}' is not a 40-digit hex hash");
        return new KHash(a, b, c);
    }

    public override string ToString() => _a.ToString("x16") + _b.ToString("x16") + _c.ToString("x8");

    public bool Equals(KHash other) => _a == other._a && _b == other._b && _c == other._c;

    public override bool Equals(object? obj) => obj is KHash other && Equals(other);

    public override int GetHashCode() => unchecked((int)_a ^ (int)(_a >> 32) ^ (int)_b * 397 ^ (int)_c);

    public static bool operator ==(KHash a, KHash b) => a.Equals(b);

    public static bool operator !=(KHash a, KHash b) => !a.Equals(b);

    private sealed class KHashJsonConverter : JsonConverter<KHash>
    {
        public override KHash Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Parse(reader.GetString() ?? throw new JsonException("A hash must be a string"));

        public override void Write(Utf8JsonWriter writer, KHash value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
