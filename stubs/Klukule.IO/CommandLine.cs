// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace Klukule.IO;

/// <summary>
/// The raw arguments of a program. Options are "-Name=Value" / "--name=value", flags are bare "-Flag"; names ignore case.
/// </summary>
public sealed class CommandLineArguments : IReadOnlyList<string>
{
    private readonly string[] _args;

    private CommandLineArguments(string[] args)
    {
        _args = args;
    }

    public static CommandLineArguments Parse(string[] args) => new((string[])args.Clone());

    public int Count => _args.Length;

    public string this[int index] => _args[index];

    public string[] GetRawArray() => (string[])_args.Clone();

    /// <summary>True when a bare argument equals <paramref name="flag"/>, ignoring case.</summary>
    public bool Contains(string flag) => _args.Any(x => string.Equals(x, flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>The value of the last "name=value" argument; <paramref name="name"/> may end with '=' or not.</summary>
    public bool TryGetValue(string name, [NotNullWhen(true)] out string? value)
    {
        var prefix = name.EndsWith("=", StringComparison.Ordinal) ? name : name + "=";
        for (var i = _args.Length - 1; i >= 0; i--)
        {
            if (_args[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = _args[i].Substring(prefix.Length);
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>"name=true|false", or a bare "name" meaning true.</summary>
    public bool TryGetValue(string name, out bool value)
    {
        if (TryGetValue(name, out string? text))
        {
            value = (bool)ConvertValue(typeof(bool), text, name);
            return true;
        }

        value = Contains(name.TrimEnd('='));
        return value;
    }

    public T GetRequiredValue<T>(string name)
    {
        if (!TryGetValue(name, out string? text))
            throw new CommandLineArgumentException($"Missing required argument {name.TrimEnd('=')}=...");
        return (T)ConvertValue(typeof(T), text, name);
    }

    /// <summary>"name=path" as a file, null when the argument is absent or empty.</summary>
    public FileReference? TryGetValueAsFilepath(string name)
        => TryGetValue(name, out string? path) && path.Length > 0 ? new FileReference(path) : null;

    public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_args).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Converts an argument's text to string, int, bool, an enum (by name, ignoring case) or another IConvertible.</summary>
    internal static object ConvertValue(Type type, string text, string name)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (target == typeof(string))
                return text;
            if (target == typeof(bool))
                return bool.Parse(text);
            if (target.IsEnum)
                return Enum.Parse(target, text, true);
            return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
        {
            throw new CommandLineArgumentException($"Invalid value \"{text}\" for argument {name.TrimEnd('=')}=");
        }
    }
}

/// <summary>A missing or malformed command-line argument.</summary>
public sealed class CommandLineArgumentException : Exception
{
    public CommandLineArgumentException(string message) : base(message)
    {
    }
}
