// Stand-in for the chunk storage server: serves the stored (encrypted) chunk bytes of the depots the update
// server's manifests name; every other path, the status path included, answers 404 as the real one does.
namespace StubServers;

public static class StorageServer
{
    public static void Map(WebApplication app, Catalog catalog)
    {
        app.MapGet("data/depot/{depot}/chunk/{hash}", (string depot, string hash) =>
            Guid.TryParse(depot, out var depotId) && catalog.GetStoredChunk(depotId, hash) is { } bytes
                ? Results.Bytes(bytes, "application/octet-stream")
                : Results.NotFound());
    }
}
