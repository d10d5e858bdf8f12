/*
 * Client for the authentication server picked by AuthServerUrl, covering login, permission lookup,
 * session renewal, logout and a health check. SetBearerToken stores the token in the shared
 * client's default headers. Every later request carries it until it is replaced, or cleared with
 * null. Login and permission calls return ResultOrError. An error body becomes a "code -
 * description" string, and every other failure becomes one fixed fallback string.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.UAC;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Service.Http.Clients;

internal sealed class UacHttpClient(
    IJalteniaHttpMessageHandler messageHandler,
    IOptionsMonitor<ClientSettings> settings,
    ILogger<UacHttpClient> logger
) : JalteniaHttpClient(messageHandler, settings, s => s.AuthServerUrl), IUacHttpClient, IHealthCheck
{
    private readonly IOptionsMonitor<ClientSettings> _settings = settings;
    private readonly ILogger _logger = logger;

    public void SetBearerToken(string? token)
    {
        // Changing the default headers of the shared client affects every later request from it;
        // null removes the Authorization header.
        HttpClient.DefaultRequestHeaders.Authorization = token == null ? null : new AuthenticationHeaderValue("Bearer", token);
    }

    public Task<BuildInfo?> GetVersionAsync()
    {
        return JalteniaHttpRequest.GetAsync<BuildInfo>(HttpClient, "api/v1/status/buildInfo");
    }

    /// <summary>
    /// A success body parses into AuthenticateResponseDto and converts implicitly to a result. An
    /// error body parses into ErrorMessageDto; Code 401 with Description "Bad login" becomes "401 -
    /// Bad login". A success with a null body, an unreadable error body, or any exception falls
    /// through to the fallback string, and only exceptions are logged.
    /// </summary>
    public async Task<ResultOrError<AuthenticateResponseDto>> AuthenticateAsync(AuthenticateDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await HttpClient.PostAsJsonAsync(new Uri(HttpClient.BaseAddress!, "api/v1/Authentication/Login"), dto, cancellationToken);
            if (result.IsSuccessStatusCode)
            {
                var content = await result.Content.ReadFromJsonAsync<AuthenticateResponseDto>(cancellationToken);
                if (content != null)
                {
                    return content;
                }
            }
            else
            {
                var content = await result.Content.ReadFromJsonAsync<ErrorMessageDto>(cancellationToken);
                if (content != null)
                {
                    return $"{content.Code} - {content.Description}";
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to authenticate user");
        }

        return "5001 - Neznámá chyba";
    }

    /// <summary>
    /// Same handling as AuthenticateAsync, returning the permission list or an error string.
    /// </summary>
    public async Task<ResultOrError<List<UacPermission>>> GetPermissionsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await HttpClient.GetAsync(new Uri(HttpClient.BaseAddress!, "api/v1/Session/Permissions"), cancellationToken);
            if (result.IsSuccessStatusCode)
            {
                var content = await result.Content.ReadFromJsonAsync<List<UacPermission>>(cancellationToken);
                if (content != null)
                {
                    return content;
                }
            }
            else
            {
                var content = await result.Content.ReadFromJsonAsync<ErrorMessageDto>(cancellationToken);
                if (content != null)
                {
                    return $"{content.Code} - {content.Description}";
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to get permissions");
        }

        return "5001 - Neznámá chyba";
    }

    /// <summary>
    /// Only 200 counts as renewed. Any other status or exception returns false with nothing logged.
    /// </summary>
    public async Task<bool> RenewSessionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await HttpClient.GetAsync(new Uri(HttpClient.BaseAddress!, "api/v1/Session/Renew"), cancellationToken);
            return result.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Sends a DELETE under the same rule: only 200 gives true, and exceptions give false silently.
    /// </summary>
    public async Task<bool> LogoutAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await HttpClient.DeleteAsync(new Uri(HttpClient.BaseAddress!, "api/v1/Authentication/Logout"), cancellationToken);
            return result.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception)
        {
        }

        return false;
    }
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Anonymous auth reports Healthy without sending any request.
        if (_settings.CurrentValue.AuthMethod == AuthMethod.Anonymous)
        {
            return HealthCheckResult.Healthy();
        }

        // A missing auth URL gives Degraded rather than Unhealthy.
        if (_settings.CurrentValue.AuthServerUrl == null)
        {
            return HealthCheckResult.Degraded("UAC URL is not set");
        }

        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(1);
            // The probe uses the URL from the current settings, not the client's base address,
            // with a one-second client. Status below 400 is healthy, and a timeout gives Unhealthy
            // "Timeout".
            var response = await client.GetAsync(new Uri(_settings.CurrentValue.AuthServerUrl, "/api/v1/status/buildInfo"), cancellationToken);
            return response.StatusCode < HttpStatusCode.BadRequest ? HealthCheckResult.Healthy() : HealthCheckResult.Unhealthy();
        }
        catch (TaskCanceledException)
        {
            return HealthCheckResult.Unhealthy("Timeout");
        }
    }
}
