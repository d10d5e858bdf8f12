/*
 * Fetches one chunk, named by depot and chunk hash, asynchronously and cancellably.
 */
namespace JALTENIA.UpdateClient.Service.Utilities;

public interface IBuildPatchSource
{
    Task<BuildPatchFetchResult> GetChunkAsync(string depot, string chunkHash, CancellationToken cancellationToken);
}
