namespace JALTENIA.UpdateClient.Service.Services;

/// <summary>
/// A file or folder of the virtual file tree: its name and its virtual path.
/// </summary>
public record VirtualFileSystemNode(VirtualFileSystemNodeType Type, string Name, string Path);
