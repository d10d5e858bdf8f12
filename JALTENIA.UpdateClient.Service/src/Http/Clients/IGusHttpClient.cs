using Microsoft.Extensions.Diagnostics.HealthChecks;
using Klukule.IO;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using System.Net.Http.Json;
using JALTENIA.UpdateClient.Service.ApplicationSettings;

namespace JALTENIA.UpdateClient.Service.Http.Clients;

/// <summary>
/// Http client to call TORVORIO Update Service
/// </summary>
public interface IGusHttpClient : IHealthCheck
{
  /// <summary>
  /// The base URL of the build system - to be used for heath check probes.
  /// </summary>
  public Uri BaseAddress { get; }

  /// <summary>
  /// <para>Get information about server</para>
  /// <para>GET /info/version</para>
  /// </summary>
  public Task<BuildInfo> GetVersionAsync(CancellationToken cancellationToken = default);

  /// <summary>
  /// <para>Get list of Suite, Product, Branch, Version</para>
  /// <para>GET /info/branches</para>
  /// <para>GET/info/branches/{product_ids}</para>
  /// </summary>
  /// <returns>List of Suite, Product</returns>
  public Task<ProductListingDto> GetAvailableProductsAsync(CancellationToken cancellationToken = default);

  /// <summary>
  /// <para>Get script mapping info </para>
  /// <para>GET /scripts/mapping/branches</para>
  /// </summary>
  /// <returns>List of Script Name table</returns>
  public Task<Dictionary<string, string>> GetBranchScriptMappingAsync(Guid branchId, CancellationToken cancellationToken = default);

  /// <summary>
  /// <para>Get Manifest File</para>
  /// <para>POST /manifest/build</para>
  /// </summary>
  /// <param name="request">addition/removal change set</param>
  /// <returns>The manifest</returns>
  public Task<PublicManifestDto> BuildManifestAsync(BuildManifestRequest request, CancellationToken cancellationToken = default);

  /// <summary>
  /// <para>Get Uninstall script</para>
  /// <para>GET /scripts/{scriptType}/branches/{branchId}</para>
  /// <para>GET /scripts/{scriptType}/branches/{branchId}/version/{version}</para>
  /// </summary>
  /// <param name="branchId">branch ID</param>
  /// <param name="version">Optional version ID</param>
  /// <returns>Content of the script</returns>
  public Task<Dictionary<ScriptType, Script>?> GetUninstallScriptsAsync(
    Guid branchId,
    string version,
    CancellationToken cancellationToken = default);

  /// <summary>
  /// Retrieve change log for the version
  /// </summary>
  /// <returns>zip file to change log</returns>
  public Task<string> GetChangelistAsync(Guid branchId, string currentVersion, string targetVersion, string vendorSpec, CancellationToken cancellationToken = default);

  /// <summary>
  /// Retrieve the url for the change log for the version
  /// </summary>
  /// <returns>zip file to change log</returns>
  public Uri GetChangelistUrl(Guid branchId, string currentVersion, string targetVersion, string vendorSpec);

  /// <summary>
  /// Check the versions for a TORVORIO Lease client.
  /// </summary>
  public Task<AgentCheckVersionResponse> CheckVersionAsync(string leaseId, Guid branchId, string currentVersion, string vendorSpec, CancellationToken cancellationToken = default);

  /// <summary>
  /// Unlike CheckVersionAsync, this takes no lease, branch or version. It only asks for the newest
  /// agent version.
  /// </summary>
  public Task<AgentVersionResponse> GetLatestAgentVersionAsync(CancellationToken cancellationToken = default);

  /// <summary>
  /// Upload a log file to the update service
  /// </summary>
  public Task<bool> UploadLogFileAsync(
    string file,
    string machineName,
    bool isLease,
    string hwid,
    CancellationToken cancellationToken = default);
}
