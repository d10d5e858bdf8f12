// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
namespace Klukule.IO;

/// <summary>Registered by the service and used by nothing else, so only the type exists.</summary>
public sealed class MemoryMappedFileCache
{
}
