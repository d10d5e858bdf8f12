/*
 * HTTP client contract for the user account cache service; it also serves as a health check.
 * Authentication and the permission lookup return ResultOrError, while session renewal and logout
 * report only success as a bool. SetBearerToken stores a token on the client.
 */
using JALTENIA.UpdateClient.Service.Http;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.UAC;

using Microsoft.Extensions.Diagnostics.HealthChecks;

using System.Net.Http.Json;

namespace JALTENIA.UpdateClient.Service.Http.Clients;

/// <summary>
/// Http client to call User Account Cache Service
/// </summary>
public interface IUacHttpClient : IHealthCheck
{
  public Task<BuildInfo> GetVersionAsync();
  public Task<ResultOrError<AuthenticateResponseDto>> AuthenticateAsync(AuthenticateDto dto, CancellationToken cancellationToken = default);

  public void SetBearerToken(string token);

  public Task<ResultOrError<List<UacPermission>>> GetPermissionsAsync(CancellationToken cancellationToken = default);

  public Task<bool> RenewSessionAsync(CancellationToken cancellationToken = default);

  public Task<bool> LogoutAsync(CancellationToken cancellationToken = default);
}
