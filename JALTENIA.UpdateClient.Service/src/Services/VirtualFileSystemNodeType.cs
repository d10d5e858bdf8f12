/*
 * Distinguishes directory nodes from file nodes in the virtual file system.
 */
namespace JALTENIA.UpdateClient.Service.Services;

public enum VirtualFileSystemNodeType
{
    Directory,
    File
}
