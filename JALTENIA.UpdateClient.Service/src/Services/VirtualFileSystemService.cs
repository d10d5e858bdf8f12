using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Services;

public class VirtualFileSystemService
{
    private readonly StringViewMap _viewMap;
    
    public VirtualFileSystemService()
    {
        _viewMap = new StringViewMap();
        // The trailing "/..." on both sides maps everything below the virtual prefix, for example
        // "Logs/a/b.txt" to the physical "Logs/a/b.txt" under DataDir.
        _viewMap.Entries.Add(new StringViewMapEntry(true, "Logs/...", DirectoryReference.Combine(ClientApp.DataDir, "Logs").ToNormalizedPath() + "/..."));
        _viewMap.Entries.Add(new StringViewMapEntry(true, "Leases/...", DirectoryReference.Combine(ClientApp.DataDir, "Leases").ToNormalizedPath() + "/..."));
    }
    
    /// <summary>
    /// This retrieves a flat list of all files and directories at the given path
    /// Use empty or null for retrieving root paths 
    /// </summary>
    /// <returns>List of entries or null if nonexistent</returns>
    public List<VirtualFileSystemNode>? EnumerateDirectory(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            // Return root paths
            var roots = _viewMap.GetRootPaths(StringComparison.Ordinal);
            // Roots use the same string for name and path, so they are listed as directories even
            // when the physical folder does not exist yet.
            return roots.Select(root => new VirtualFileSystemNode(VirtualFileSystemNodeType.Directory, root, root)).ToList();
        }
        
        // Paths outside the Logs and Leases mappings return null, the same result as a missing
        // directory.
        if (!_viewMap.TryMapFile(path, StringComparison.Ordinal, out var physicalPath))
            return null;

        // Is the path pointing to a File, return null
        if (!physicalPath.EndsWith('\\') && !physicalPath.EndsWith('/') && FileReference.Exists(new FileReference(physicalPath)))
            return null;
        
        // The file check above only runs without a trailing separator, so "Logs/x.txt/" falls
        // through to here, and since it is not a directory it returns null.
        var directory = new DirectoryReference(physicalPath);
        if (!DirectoryReference.Exists(directory))
            return null;
        
        // Child paths are built by plain concatenation, so a caller should pass the directory path
        // with a trailing "/"; otherwise "Logs" plus "a" becomes "Logsa".
        var output = DirectoryReference.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly)
            .Select(dir => new VirtualFileSystemNode(VirtualFileSystemNodeType.Directory, dir.GetDirectoryName(), path + dir.GetDirectoryName())).ToList();

        output.AddRange(DirectoryReference.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
            .Select(file => new VirtualFileSystemNode(VirtualFileSystemNodeType.File, file.GetFileName(), path + file.GetFileName()))
            .ToList());
        
        // Ordinal sorting mixes directories and files, and upper case sorts before lower case.
        output.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
        return output;
    }

    /// <summary>
    /// Directories and unmapped paths both give null, so this cannot be used to tell them apart.
    /// </summary>
    public string? MapToPhysicalPath(string path)
    {
        // Only a path pointing to an existing file is mapped, otherwise return null
        return _viewMap.TryMapFile(path, StringComparison.Ordinal, out var physicalPath) && !physicalPath.EndsWith('\\') && !physicalPath.EndsWith('/') && FileReference.Exists(new FileReference(physicalPath)) ? physicalPath : null;
    }
}
