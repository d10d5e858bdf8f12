// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Klukule.IO;

/// <summary>A semantic version ("1.2.3-beta.1+build"); JSON writes and reads it as its text.</summary>
[JsonConverter(typeof(SemVerJsonConverter))]
public sealed class SemVer : IEquatable<SemVer>
{
    private SemVer(int major, int minor, int patch, string preRelease, string build)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = preRelease;
        Build = build;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string PreRelease { get; }
    public string Build { get; }

    /// <summary>
    /// Accepts "1.2", "1.2.3", "1.2.3.4" (the fourth part is ignored), each optionally followed by "-pre.release"
    /// and "+build", as FileVersionInfo.ProductVersion gives them.
    /// </summary>
    public static SemVer Parse(string text)
    {
        var rest = text.Trim();
        var build = "";
        var plus = rest.IndexOf('+');
        if (plus >= 0)
        {
            build = rest.Substring(plus + 1);
            rest = rest.Substring(0, plus);
            CheckIdentifiers(build, text);
        }

        var preRelease = "";
        var dash = rest.IndexOf('-');
        if (dash >= 0)
        {
            preRelease = rest.Substring(dash + 1);
            rest = rest.Substring(0, dash);
            CheckIdentifiers(preRelease, text);
        }

        var parts = rest.Split('.');
        if (parts.Length is < 2 or > 4)
            throw new FormatException($"'{text}' is not a version");
        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                throw new FormatException($"'{text}' is not a version");
            if (i < 3)
                numbers[i] = number;
        }

        return new SemVer(numbers[0], numbers[1], numbers[2], preRelease, build);
    }

    private static void CheckIdentifiers(string identifiers, string text)
    {
        foreach (var identifier in identifiers.Split('.'))
        {
            if (identifier.Length == 0)
                throw new FormatException($"'{text}' is not a version");
            foreach (var c in identifier)
            {
                if (!(c is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '-'))
                    throw new FormatException($"'{text}' is not a version");
            }
        }
    }

    public bool Equals(SemVer? other)
        => other is not null && Major == other.Major && Minor == other.Minor && Patch == other.Patch && PreRelease == other.PreRelease;

    public override bool Equals(object? obj) => obj is SemVer other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            var hash = Major;
            hash = hash * 397 ^ Minor;
            hash = hash * 397 ^ Patch;
            return hash * 397 ^ PreRelease.GetHashCode();
        }
    }

    public static bool operator ==(SemVer? a, SemVer? b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(SemVer? a, SemVer? b) => !(a == b);

    public override string ToString()
    {
        var text = $"{Major}.{Minor}.{Patch}";
        if (PreRelease.Length > 0)
            text += "-" + PreRelease;
        if (Build.Length > 0)
            text += "+" + Build;
        return text;
    }

    private sealed class SemVerJsonConverter : JsonConverter<SemVer>
    {
        public override SemVer Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Parse(reader.GetString() ?? throw new JsonException("A version must be a string"));

        public override void Write(Utf8JsonWriter writer, SemVer value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
