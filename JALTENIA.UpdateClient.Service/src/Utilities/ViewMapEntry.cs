using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// One rule of a <see cref="ViewMap"/>. A source ending in "..." matches everything below its prefix and maps it below the
/// target's prefix ("Logs/..." -> "/data/Logs/..." maps "Logs/a/b.txt" to "/data/Logs/a/b.txt"); any other source
/// matches that one file. A ".." segment never matches, so a path cannot climb out of the mapped folder.
/// </summary>
public class ViewMapEntry
{
    private static readonly Utf8String s_wildcard = "...";

    public bool Include { get; }
    public Utf8String SourcePrefix { get; }
    public Utf8String TargetPrefix { get; }
    public bool IsWildcard { get; }

    public ViewMapEntry(bool include, Utf8String source, Utf8String target)
    {
        Include = include;
        IsWildcard = source.EndsWith(s_wildcard, Utf8StringComparer.Ordinal);
        SourcePrefix = IsWildcard ? source.Slice(0, source.Length - s_wildcard.Length) : source;
        TargetPrefix = target.EndsWith(s_wildcard, Utf8StringComparer.Ordinal) ? target.Slice(0, target.Length - s_wildcard.Length) : target;
    }

    public bool MatchFile(Utf8String file, Utf8StringComparer comparison)
    {
        if (file.ToString().Split('/', '\\').Contains(".."))
            return false;

        return IsWildcard ? file.StartsWith(SourcePrefix, comparison) : comparison.Equals(file, SourcePrefix);
    }

    public Utf8String MapFile(Utf8String file)
    {
        return IsWildcard ? TargetPrefix + file.Slice(SourcePrefix.Length) : TargetPrefix;
    }
}
