/*
 * Adapts the Utf8String-based ViewMap for string callers: each method turns a StringComparison
 * into a Utf8StringComparer, calls the base overload and converts the Utf8String results back with
 * ToString.
 */
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// <see cref="ViewMap"/> over plain strings and <see cref="StringComparison"/>.
/// </summary>
public class StringViewMap : ViewMap
{
    public List<string> GetRootPaths(StringComparison comparison)
    {
        return GetRootPaths(ToComparer(comparison)).Select(root => root.ToString()).ToList();
    }

    public bool TryMapFile(string sourceFile, StringComparison comparison, out string targetFile)
    {
        var mapped = TryMapFile(sourceFile, ToComparer(comparison), out Utf8String target);
        targetFile = target.ToString();
        return mapped;
    }

    private static Utf8StringComparer ToComparer(StringComparison comparison)
    {
        // Only OrdinalIgnoreCase gives the case-insensitive comparer; every other value,
        // culture-aware ones included, gives Ordinal.
        return comparison is StringComparison.OrdinalIgnoreCase ? Utf8StringComparer.OrdinalIgnoreCase : Utf8StringComparer.Ordinal;
    }
}

public class StringViewMapEntry(bool include, string source, string target) : ViewMapEntry(include, source, target);
