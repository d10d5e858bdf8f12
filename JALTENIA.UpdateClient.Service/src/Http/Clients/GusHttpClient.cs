/*
 * Talks to the backend server picked by BackendServerUrl. It covers build info, product listings,
 * branch script mappings, manifests, uninstall scripts, version checks and changelists, plus log
 * upload and device telemetry. Most calls go through JalteniaHttpRequest with the HttpClient
 * inherited from JalteniaHttpClient, but the health check opens its own client with a one-second
 * timeout. The calls for changelists, the latest agent version, log upload and telemetry catch
 * exceptions and return null or false. The plain typed calls have no try block of their own. The
 * four telemetry methods each build a DeviceTelemetryRequest and share one pattern for posting and
 * logging.
 */
using System.Net;
using System.Net.Http.Json;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Services;
using Klukule.IO;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Service.Http.Clients;

/// <summary>
/// Passes the base class a selector that picks BackendServerUrl from the settings. The settings
/// monitor is also kept here so each telemetry call reads the client alias current at that moment.
/// </summary>
internal sealed class GusHttpClient(
    IJalteniaHttpMessageHandler messageHandler,
    IOptionsMonitor<ClientSettings> settings,
    ILogger<GusHttpClient> logger
) : JalteniaHttpClient(messageHandler, settings, s => s.BackendServerUrl), IGusHttpClient, IHealthCheck, IDeviceTelemetryService
{
    private readonly IOptionsMonitor<ClientSettings> _settings = settings;
    private readonly ILogger<GusHttpClient> _logger = logger;
    /// <summary>
    /// Exposes the base address of the inherited client, which is the root that the relative
    /// "api/..." paths below resolve against.
    /// </summary>
    public Uri? BaseAddress => HttpClient.BaseAddress;

    public Task<BuildInfo> GetVersionAsync(CancellationToken cancellationToken = default)
    {
        return JalteniaHttpRequest.GetAsync<BuildInfo>(HttpClient, "api/v1/status/buildInfo", cancellationToken);
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(1);
            // The path starts with a slash, so it resolves from the host root and drops any path
            // segment in the base address. A one-second timeout ends in TaskCanceledException,
            // reported as Unhealthy "Timeout". Other exceptions, such as connection failures,
            // propagate to the health check caller.
            var response = await client.GetAsync(new Uri(HttpClient.BaseAddress!, "/api/v1/status/buildInfo"), cancellationToken);
            _logger.LogInformation("Health check response: {StatusCode} - {Url}", response.StatusCode, response.RequestMessage?.RequestUri);
            // Any status below 400 counts as healthy: 200 or 302 gives Healthy, while 404 or 500
            // gives Unhealthy.
            return response.StatusCode < HttpStatusCode.BadRequest ? HealthCheckResult.Healthy() : HealthCheckResult.Unhealthy();
        }
        catch (TaskCanceledException)
        {
            return HealthCheckResult.Unhealthy("Timeout");
        }

    }

    public Task<ProductListingDto?> GetAvailableProductsAsync(CancellationToken cancellationToken = default)
    {
        return JalteniaHttpRequest.GetAsync<ProductListingDto>(HttpClient, "api/v2/Agent/Product/List", cancellationToken);
    }

    public Task<Dictionary<string, string>?> GetBranchScriptMappingAsync(Guid branchId, CancellationToken cancellationToken = default)
    {
        return JalteniaHttpRequest.GetAsync<Dictionary<string, string>>(HttpClient, $"api/v1/Agent/Branch/{branchId}/ScriptMappings", cancellationToken);
    }

    public Task<PublicManifestDto?> BuildManifestAsync(BuildManifestRequest request, CancellationToken cancellationToken = default)
    {
        return JalteniaHttpRequest.PostAsync<PublicManifestDto, BuildManifestRequest>(HttpClient, "api/v1/Agent/BuildManifest", request, cancellationToken);
    }

    public Task<Dictionary<ScriptType, Script>?> GetUninstallScriptsAsync(Guid branchId, string version, CancellationToken cancellationToken = default)
    {
        // The branch GUID is sent as the branchName query value, and both values are URL-encoded.
        return JalteniaHttpRequest.GetAsync<Dictionary<ScriptType, Script>>(HttpClient, $"api/v1/Agent/UninstallScripts?branchName={WebUtility.UrlEncode(branchId.ToString())}&versionName={WebUtility.UrlEncode(version)}", cancellationToken);
    }

    /// <summary>
    /// Builds the URL with GetChangelistUrl and maps the response. A 200 returns the body text, and
    /// a 204 returns an empty string. Any other status, or any exception (including one from
    /// building the URL), returns null. Callers can therefore tell "no changelist" apart from
    /// "could not fetch".
    /// </summary>
    public async Task<string?> GetChangelistAsync(Guid branchId, string currentVersion, string targetVersion, string vendorSpec, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await HttpClient.GetAsync(GetChangelistUrl(branchId, currentVersion, targetVersion, vendorSpec), cancellationToken);
            return result.StatusCode switch
            {
                HttpStatusCode.OK => await result.Content.ReadAsStringAsync(cancellationToken),
                HttpStatusCode.NoContent => "",
                _ => null,
            };
        }
        catch
        {
            // Changelist is pretty much a courtesy so the call can fail for whatever reason
            return null;
        }
    }

    public Uri GetChangelistUrl(Guid branchId, string currentVersion, string targetVersion, string vendorSpec)
    {
        // Each value is URL-encoded separately, so a version such as "1.2 beta" is sent as
        // "1.2+beta".
        var url = $"api/v1/Agent/Changelist?branch={WebUtility.UrlEncode(branchId.ToString())}&installed={WebUtility.UrlEncode(currentVersion)}&target={WebUtility.UrlEncode(targetVersion)}&vendorSpec={WebUtility.UrlEncode(vendorSpec)}";
        return new(HttpClient.BaseAddress!, url);
    }

    /// <summary>
    /// Packs the arguments into an AgentCheckVersionRequest, with the branch GUID in its string
    /// form, and posts it as the request body.
    /// </summary>
    public Task<AgentCheckVersionResponse?> CheckVersionAsync(string leaseId, Guid branchId, string currentVersion, string vendorSpec, CancellationToken cancellationToken = default)
    {
        return JalteniaHttpRequest.PostAsync<AgentCheckVersionResponse, AgentCheckVersionRequest>(HttpClient,
            "api/v1/Agent/CheckVersion",
            new AgentCheckVersionRequest()
            {
                LeaseId = leaseId,
                Branch = branchId.ToString(),
                CurrentVersion = currentVersion,
                VendorSpec = vendorSpec,
            },
            cancellationToken);
    }

    /// <summary>
    /// Any failure, whether network or deserialization, gives null without logging, so callers
    /// cannot tell a failure from a null response.
    /// </summary>
    public async Task<AgentVersionResponse?> GetLatestAgentVersionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await JalteniaHttpRequest.GetAsync<AgentVersionResponse>(HttpClient, "api/v1/Agent/LatestVersion", cancellationToken);
        }
        catch
        {
            // Don't care, no need to spam log for such a trivial thing
            return null;
        }
    }

    /// <summary>
    /// Streams the file as the "file" part of a multipart form, with device name, lease flag and
    /// hwid in the query. isLease is written with bool formatting as True or False.
    /// </summary>
    public async Task<bool> UploadLogFileAsync(string file, string machineName, bool isLease, string hwid, CancellationToken cancellationToken = default)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            // The file stream and its content wrapper are disposed only when the method returns,
            // after the post has read them. A missing or unreadable file throws here and ends as
            // false.
            await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            using var sc = new StreamContent(fileStream);
            content.Add(sc, "file", Path.GetFileName(file));
            var result = await HttpClient.PostAsync(
                $"api/v1/Telemetry?deviceName={WebUtility.UrlEncode(machineName)}&isLease={isLease}&hwid={WebUtility.UrlEncode(hwid)}",
                content,
                cancellationToken);
            // Both 200 and 409 Conflict count as a successful upload; every other status is false.
            return result.StatusCode is HttpStatusCode.OK or HttpStatusCode.Conflict;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends an UpdateCheck event. The HWID is regenerated and the alias is reread from
    /// CurrentValue on every call. A non-success status logs the status code and response body and
    /// returns false. An exception from the post is logged and also returns false.
    /// </summary>
    public async Task<bool> ReportUpdateCheckAsync(DirectoryReference installationDirectory, Guid branchId, string version, string vendorSpec)
    {
        var request = new DeviceTelemetryRequest()
        {
            Event = DeviceTelemetryEvent.UpdateCheck,
            HWID = this.GenerateHwid(),
            Branch = branchId.ToString(),
            Version = version,
            InstallationPath = installationDirectory.FullName,
            VendorSpec = vendorSpec,
            Alias = _settings.CurrentValue.ClientAlias,
            IsUninstall = false,
        };

        try
        {
            // No cancellation token is passed, so the caller cannot cancel this post.
            var result = await JalteniaHttpRequest.PostAsync(HttpClient, "api/v1/Agent/Telemetry", request, default);
            var bResult = result.IsSuccessStatusCode;
            if (!bResult)
            {
                _logger.LogError("Telemetry - Failed to report check update event {StatusCode} - \"{Content}\"", result.StatusCode, await result.Content.ReadAsStringAsync());
            }

            return bResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telemetry - Failed to report check update event");
            return false;
        }
    }

    /// <summary>
    /// Same pattern as ReportUpdateCheckAsync, but sends the Install event.
    /// </summary>
    public async Task<bool> ReportInstallationAsync(DirectoryReference installationDirectory, Guid branchId, string version, string vendorSpec)
    {
        var request = new DeviceTelemetryRequest()
        {
            Event = DeviceTelemetryEvent.Install,
            HWID = this.GenerateHwid(),
            Branch = branchId.ToString(),
            Version = version,
            InstallationPath = installationDirectory.FullName,
            VendorSpec = vendorSpec,
            Alias = _settings.CurrentValue.ClientAlias,
            IsUninstall = false,
        };

        try
        {
            var result = await JalteniaHttpRequest.PostAsync(HttpClient, "api/v1/Agent/Telemetry", request, default);
            var bResult = result.IsSuccessStatusCode;
            if (!bResult)
            {
                _logger.LogError("Telemetry - Failed to report installation event {StatusCode} - \"{Content}\"", result.StatusCode, await result.Content.ReadAsStringAsync());
            }

            return bResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telemetry - Failed to report installation event");
            return false;
        }
    }

    /// <summary>
    /// Also sends the Install event type. The only field that differs from ReportInstallationAsync
    /// is IsUninstall, set to true here.
    /// </summary>
    public async Task<bool> ReportUninstallationAsync(DirectoryReference installationDirectory, Guid branchId, string version, string vendorSpec)
    {
        var request = new DeviceTelemetryRequest()
        {
            Event = DeviceTelemetryEvent.Install,
            HWID = this.GenerateHwid(),
            Branch = branchId.ToString(),
            Version = version,
            InstallationPath = installationDirectory.FullName,
            VendorSpec = vendorSpec,
            Alias = _settings.CurrentValue.ClientAlias,
            IsUninstall = true,
        };

        try
        {
            var result = await JalteniaHttpRequest.PostAsync(HttpClient, "api/v1/Agent/Telemetry", request, default);
            var bResult = result.IsSuccessStatusCode;
            if (!bResult)
            {
                _logger.LogError("Telemetry - Failed to report uninstall event {StatusCode} - \"{Content}\"", result.StatusCode, await result.Content.ReadAsStringAsync());
            }

            return bResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telemetry - Failed to report uninstall event");
            return false;
        }
    }

    /// <summary>
    /// Sends an External event that carries data. The branch, version, path and vendor fields are
    /// not tied to an installation here, so each is sent as "-".
    /// </summary>
    public async Task<bool> ReportExternalTelemetryEventAsync(Service.ExternalTelemetry.ExternalTelemetryEvent data)
    {
        var request = new DeviceTelemetryRequest()
        {
            Event = DeviceTelemetryEvent.External,
            HWID = this.GenerateHwid(),
            Branch = "-",
            Version = "-",
            InstallationPath = "-",
            VendorSpec = "-",
            Alias = _settings.CurrentValue.ClientAlias,
            IsUninstall = false,
            ExternalEvent = data,
        };

        try
        {
            var result = await JalteniaHttpRequest.PostAsync(HttpClient, "api/v1/Agent/Telemetry", request, default);
            var bResult = result.IsSuccessStatusCode;
            if (!bResult)
            {
                _logger.LogError("Telemetry - Failed to report external event {StatusCode} - \"{Content}\"", result.StatusCode, await result.Content.ReadAsStringAsync());
            }

            return bResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telemetry - Failed to report external event");
            return false;
        }
    }
}
