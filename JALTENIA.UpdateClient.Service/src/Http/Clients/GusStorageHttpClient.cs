/*
 * Fetches build patch chunks from the storage server picked by StorageServerUrl and reports that
 * server's health. GetChunkAsync sends one GET per chunk through the inherited client, while the
 * health check uses a separate client with a one-second timeout.
 */
using JALTENIA.UpdateClient.Service.Utilities;
using Microsoft.Extensions.Options;
using System.Net;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace JALTENIA.UpdateClient.Service.Http.Clients;

internal sealed class GusStorageHttpClient(
    IJalteniaHttpMessageHandler messageHandler,
    IOptionsMonitor<ClientSettings> settings)
    : JalteniaHttpClient(messageHandler, settings, s => s.StorageServerUrl), IGusStorageHttpClient, IHealthCheck, IBuildPatchSource
{
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = new CancellationToken())
    {
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(1);
            var response = await client.GetAsync(new Uri(HttpClient.BaseAddress!, "/api/v1/status/buildInfo"), cancellationToken);
            // Healthy only when buildInfo answers 404 Not Found; any other status, including 200,
            // is Unhealthy. A timeout gives Unhealthy "Timeout", and other exceptions propagate.
            return response.StatusCode == HttpStatusCode.NotFound
                ? HealthCheckResult.Healthy()
                : HealthCheckResult.Unhealthy();
        }
        catch (TaskCanceledException)
        {
            return HealthCheckResult.Unhealthy("Timeout");
        }
    }

    public async Task<BuildPatchFetchResult> GetChunkAsync(string depot, string chunkHash, CancellationToken cancellationToken)
    {
        // Depot and hash are joined without encoding into /data/depot/{depot}/chunk/{hash},
        // resolved from the host root because of the leading slash.
        using var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/data/depot/" + depot + "/chunk/" + chunkHash);
        requestMessage.Version = HttpVersion.Version20;

        var result = await HttpClient.SendAsync(requestMessage, cancellationToken);

        if (result.StatusCode is not HttpStatusCode.OK)
        {
            // Any non-200 status, such as 404, returns a failed result with an empty array and the
            // received status. Exceptions from the send are not caught here.
            return new BuildPatchFetchResult(false, [], result.StatusCode);
        }

        return new BuildPatchFetchResult(true, await result.Content.ReadAsByteArrayAsync(cancellationToken),
            HttpStatusCode.OK);
    }
}
