using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Object that contains view mapping rules.
/// </summary>
public class ViewMap
{
    public List<ViewMapEntry> Entries { get; }

    /// <summary>
    /// Initialize the view mapping object.
    /// </summary>
    public ViewMap()
    {
        Entries = new List<ViewMapEntry>();
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    public ViewMap(ViewMap other)
    {
        // A new list is made, so adding or removing entries on the copy leaves the original's list
        // unchanged.
        Entries = other.Entries.ToList();
    }

    /// <summary>
    /// Check if the file is included by the view, the last matching entry decides.
    /// </summary>
    /// <param name="file">The file name</param>
    /// <param name="comparison">The comparison mode</param>
    /// <returns>True if the last matching entry includes the file</returns>
    public bool MatchFile(Utf8String file, Utf8StringComparer comparison)
    {
        // Later entries override earlier ones, and a file no entry matches is excluded. With an
        // include of "a/" followed by an exclude of "a/b/", "a/b/x" is excluded and "a/c" is
        // included.
        var found = false;
        foreach (var entry in Entries)
        {
            if (entry.MatchFile(file, comparison))
            {
                found = entry.Include;
            }
        }

        return found;
    }

    /// <summary>
    /// Map file from source to target.
    /// </summary>
    /// <param name="sourceFile">The source file name</param>
    /// <param name="comparison">The comparison mode</param>
    /// <param name="targetFile">The mapped target file name, empty if not mapped</param>
    /// <returns>True if the file is included and was mapped</returns>
    public bool TryMapFile(Utf8String sourceFile, Utf8StringComparer comparison, out Utf8String targetFile)
    {
        ViewMapEntry? bestEntry = null;
        foreach (var entry in Entries)
        {
            if (entry.MatchFile(sourceFile, comparison))
            {
                bestEntry = entry;
            }
        }

        // This covers both the case where no entry matched and the case where the last match is an
        // exclude.
        if (bestEntry is not {Include: true})
        {
            targetFile = Utf8String.Empty;
            return false;
        }
        
        targetFile = bestEntry.MapFile(sourceFile);
        return true;
    }

    /// <summary>
    /// Retrieve all root paths included in the view.
    /// </summary>
    /// <param name="comparison">The comparison mode</param>
    /// <returns>A list of all view roots</returns>
    public List<Utf8String> GetRootPaths(Utf8StringComparer comparison)
    {
        var result = new List<Utf8String>();
        foreach (var entry in Entries)
        {
            // Exclude entries never narrow or remove a root.
            if (!entry.Include)
            {
                continue;
            }

            // Strip the filename from the path.
            var lastSlash = entry.SourcePrefix.LastIndexOf('/');
            // Include the last slash so that the root "ui/bl60/am1/..." doesn't collide with "ui/bl60/am10/...".
            var strippedSource = entry.SourcePrefix.Slice(0, lastSlash + 1);

            var found = false;
            for (var i = 0; i < result.Count; i++)
            {
                // Already present, or covered by the existing root
                if (strippedSource.StartsWith(result[i], comparison))
                {
                    found = true;
                    break;
                }

                // Replacement, if we find a shorter version of the current root; later roots it
                // covers as well are dropped.
                if (result[i].StartsWith(strippedSource, comparison))
                {
                    result[i] = strippedSource;
                    for (var j = result.Count - 1; j > i; j--)
                        if (result[j].StartsWith(strippedSource, comparison))
                            result.RemoveAt(j);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                // No replacement or existing not found, add it.
                result.Add(strippedSource);
            }
        }

        return result;
    }
}
