/*
 * Runs an update-check lease for one installation. It loads the installation with its branch and
 * current version from the local database, asks the update server whether a newer version exists,
 * and reports the check to telemetry. It then matches the server's version name against the
 * branch's locally stored versions. The installation's NewVersionAvailable and LatestVersionId are
 * written only when they change, and only then are connected IPC clients told to refresh. Any
 * exception is logged to the lease log and rethrown.
 */
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Ipc;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Services;
using Klukule.IO;
using Microsoft.AspNetCore.SignalR;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Asks the update server whether an installation has a newer version and caches the answer on
/// the installation record.
/// </summary>
internal class CheckUpdatesHandler : LeaseHandler<CheckUpdatesRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly IPersistencyDbProvider _persistencyDbProvider;
    private readonly IGusHttpClient _gusHttpClient;
    private readonly IDeviceTelemetryService _deviceTelemetryService;
    private readonly IHubContext<IpcHub, IIpcClient> _ipcHub;

    public CheckUpdatesHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider, IGusHttpClient gusHttpClient, IDeviceTelemetryService deviceTelemetryService, IHubContext<IpcHub, IIpcClient> ipcHub)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _persistencyDbProvider = persistencyDbProvider;
        _gusHttpClient = gusHttpClient;
        _deviceTelemetryService = deviceTelemetryService;
        _ipcHub = ipcHub;
    }

    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, CheckUpdatesRequest message, CancellationToken cancellationToken)
    {
        // A per-lease logger factory, so this lease's messages go to its own log; it is disposed
        // when the method returns.
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        var logger = leaseLoggerFactory.CreateLogger<CheckUpdatesHandler>();

        try
        {
            logger.LogInformation("Starting update check lease {LeaseId} - {@Data}", leaseId, message);

            using var db = await _persistencyDbProvider.GetAsync(cancellationToken);

            var installation = await db.GetInstallationAsync(message.InstallationId);
            // Branch and version are only queried when the installation exists, so a missing
            // record costs a single lookup.
            var branch = installation == null ? null : await db.GetBranchAsync(installation.BranchId);
            var currentVersion = installation == null ? null : await db.GetVersionAsync(installation.VersionId);

            if (installation == null || branch == null || currentVersion == null)
            {
                logger.LogWarning("Installation ID {Id}, its branch or version not found", message.InstallationId);
                return LeaseResult.Failed;
            }

            // The server is given the branch's BranchId, while the local version lookup below uses
            // the local row's Id.
            var response = await _gusHttpClient.CheckVersionAsync(leaseId, branch.BranchId, currentVersion.VersionName, "", cancellationToken);

            // A telemetry failure is only logged; the update check still completes.
            if (!await _deviceTelemetryService.ReportUpdateCheckAsync(new DirectoryReference(installation.InstallationPath), branch.BranchId, currentVersion.VersionName, ""))
            {
                logger.LogError("Telemetry reporting failed - see global log for details");
            }

            VersionRow? latestVersion = null;
            if (response.UpdateAvailable)
            {
                // The match is by name among the branch's local rows. For example, if the server
                // answers "2.1" but only "2.0" is stored, latestVersion stays null and the
                // installation is saved as having no update.
                latestVersion = (await db.GetVersionsAsync(branch.Id)).FirstOrDefault(v => v.VersionName == response.UpdateVersion);

                if (latestVersion == null)
                {
                    logger.LogWarning("Version {Version} is available but not in the local catalog yet", response.UpdateVersion);
                }
            }

            logger.LogInformation("Installation {Id} at {CurrentVersion}: update available {IsUpdateAvailable} ({LatestVersion})", installation.Id, currentVersion.VersionName, latestVersion != null, latestVersion?.VersionName);

            // Record value equality makes an unchanged result skip both the database write and the
            // refresh broadcast.
            var updated = installation with { NewVersionAvailable = latestVersion != null, LatestVersionId = latestVersion?.Id };
            if (updated != installation)
            {
                await db.UpdateInstallationAsync(updated);
                await _ipcHub.Clients.All.RefreshInstalledSoftware();
            }

            return new LeaseResult(new CheckUpdatesResult
            {
                IsUpdateAvailable = latestVersion != null,
                LatestVersionId = latestVersion?.Id ?? -1,
                LatestVersionName = latestVersion?.VersionName ?? ""
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Uncaught exception");
            // Rethrown after logging so the lease machinery still sees the failure.
            throw;
        }
    }
}

public class CheckUpdatesRequest
{
    public int InstallationId { get; set; }
}

public class CheckUpdatesResult
{
    public bool IsUpdateAvailable { get; set; }

    /// <summary>
    /// Local version row id of the newer version; -1 when there is none.
    /// </summary>
    public int LatestVersionId { get; set; }

    public string LatestVersionName { get; set; } = "";
}
