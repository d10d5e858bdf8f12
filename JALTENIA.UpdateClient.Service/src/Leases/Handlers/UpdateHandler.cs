/*
 * Runs one update lease for an installed product. It loads the installation and its target
 * version, branch and product from the persistency database, checks that the install folder is
 * writable and that the product is not running, then asks the update server for a build manifest.
 * Pre-update scripts run next, then BuildPatchService applies the manifest to the folder. Full
 * (non-delta) manifests also regenerate the configuration files, and post-update scripts follow.
 * On success the installation record, telemetry, the Windows uninstall entry and connected IPC
 * clients are updated, and the product may be launched; the lease is removed from the status
 * service on every exit.
 */
using System.Runtime.InteropServices;
using JALTENIA.UpdateClient.Service.Configuration;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Ipc;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Services;
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.AspNetCore.SignalR;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Lease handler for UpdateRequest messages; all collaborators are injected and only used inside
/// ExecuteAsync.
/// </summary>
internal class UpdateHandler : LeaseHandler<UpdateRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly IPersistencyDbProvider _persistencyDbProvider;
    private readonly IGusHttpClient _gusHttpClient;
    private readonly IGusStorageHttpClient _gusStorageHttpClient;
    private readonly IDeviceTelemetryService _deviceTelemetryService;
    private readonly IConfigurationService _configurationService;
    private readonly ILeaseStatusService _leaseStatusService;
    private readonly IHubContext<IpcHub, IIpcClient> _ipcHub;
    private readonly IPromptService _promptService;
    /// <summary>
    /// Assigned at the start of each ExecuteAsync from a lease-scoped logger factory, so log lines
    /// land in that lease's log; null until the first run.
    /// </summary>
    private ILogger? _logger;

    public UpdateHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider, IGusHttpClient gusHttpClient, IDeviceTelemetryService deviceTelemetryService, IConfigurationService configurationService, IGusStorageHttpClient gusStorageHttpClient, IHubContext<IpcHub, IIpcClient> ipcHub, ILeaseStatusService leaseStatusService, IPromptService promptService)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _persistencyDbProvider = persistencyDbProvider;
        _gusHttpClient = gusHttpClient;
        _deviceTelemetryService = deviceTelemetryService;
        _configurationService = configurationService;
        _gusStorageHttpClient = gusStorageHttpClient;
        _ipcHub = ipcHub;
        _leaseStatusService = leaseStatusService;
        _promptService = promptService;
    }

    /// <summary>
    /// Returns LeaseResult.Failed for missing data, permission, running-process, manifest, script,
    /// patch or launch failures, otherwise a result carrying the installation id and, when
    /// launched, the process id; any other exception is logged and rethrown.
    /// </summary>
    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, UpdateRequest message, CancellationToken cancellationToken)
    {
        // The lease logger factory is disposed when the method returns, so the logger taken from
        // it is only valid during this call.
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        _logger = leaseLoggerFactory.CreateLogger<UpdateHandler>();
        try
        {
            _logger.LogInformation("Starting update lease {LeaseId} - {@Data}", leaseId, message);
            // Registered before any check so the finally block's RemoveLease pairs with it on
            // every early return too.
            _leaseStatusService.AddLease(leaseId);

            using var persistencyDb = await _persistencyDbProvider.GetAsync(cancellationToken);

            var installation = await persistencyDb.GetInstallationAsync(message.InstallationId);
            if (installation == null)
            {
                _logger.LogError("Installation not found");
                await _ipcHub.Clients.All.Notification("Chyba", "Instalace nenalezena", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            // A VersionId above -1 selects that version explicitly; otherwise LatestVersionId is
            // used, and -1 if that is null. Example: VersionId -1 with LatestVersionId 42 looks up
            // 42; if the lookup gives null the check below fails the lease.
            var version = await persistencyDb.GetVersionAsync(message.VersionId > -1 ? message.VersionId : installation.LatestVersionId ?? -1);
            var oldVersion = await persistencyDb.GetVersionAsync(installation.VersionId);
            var branch = await persistencyDb.GetBranchAsync(installation.BranchId);
            var product = await persistencyDb.GetProductAsync(installation.ProductId);

            if (branch == null || product == null || oldVersion == null || version == null)
            {
                _logger.LogError("Branch, version or product not found");
                await _ipcHub.Clients.All.Notification("Chyba", "Instalace nenalezena", NotificationIcon.Error);

                return LeaseResult.Failed;
            }

            var installationDirectory = new DirectoryReference(installation.InstallationPath);
            if (!installationDirectory.HasWriteAccess())
            {
                _logger.LogError("Installation directory {InstallationPath} is not writable", installationDirectory);
                await _ipcHub.Clients.All.Notification("Chyba", "Nemáte oprávnění k zápisu do složky instalace", NotificationIcon.Error);

                return LeaseResult.Failed;
            }

            // Zero means no process to wait for; otherwise the wait happens before the
            // running-product check so that check sees the state after that process has exited.
            if (message.WaitProcessId != 0)
            {
                await ProcessHelper.WaitForProcessExitAsync(_logger, message.WaitProcessId, cancellationToken);
            }

            {
                // Refuses to patch while the product's own executable, resolved inside the
                // installation folder, is running.
                var runningExecutablePath = FileReference.Combine(installationDirectory, product.ProductExecutable);
                if (ProcessHelper.IsProcessRunning(runningExecutablePath, out var localProcesses))
                {
                    _logger.LogError("Product is running, cannot adopt");
                    await _ipcHub.Clients.All.Notification("Chyba", $"Operaci nelze provést, tato aplikace je aktuálně spuštěna", NotificationIcon.Error);
                    return LeaseResult.Failed;
                }
            }

            var statusMessage = $"{product.ProductName} - Probíhá aktualizace na verzi {version.VersionName}";
            // Total is 0 until the manifest's file count is known a few steps later.
            _leaseStatusService.UpdateProgress(leaseId, 0, 0, statusMessage);

            var installationConfiguration = await _configurationService.GetInstallationConfigurationAsync(installation.Id, cancellationToken);

            _logger.LogInformation("Building script context");

            // Built once and passed to both the pre-update and post-update script runs.
            var scriptContext = await ScriptRunner.BuildScriptContextAsync(
                _logger,
                _gusHttpClient,
                installationConfiguration,
                installationDirectory,
                branch.BranchId,
                cancellationToken
            );

            _logger.LogInformation("Script context built: {@ScriptContext}", scriptContext);

            PublicManifestDto? manifest;
            _logger.LogInformation("Fetching manifest");
            try
            {
                // Versions are sent by name and the branch by its id as a string; the returned
                // manifest states whether it is a delta via IsDelta.
                var request = new BuildManifestRequest
                {
                    LeaseId = leaseId,
                    Branch = branch.BranchId.ToString(),
                    CurrentVersion = oldVersion.VersionName,
                    TargetVersion = version.VersionName,
                    VendorSpec = ""
                };

                // Any exception here, cancellation included, becomes a notified Failed result
                // instead of propagating.
                manifest = await _gusHttpClient.BuildManifestAsync(request, cancellationToken);
            }
            catch (Exception e)
            {
                await _ipcHub.Clients.All.Notification("Chyba", "Selhalo stažení dat ze vzdáleného serveru", NotificationIcon.Error);
                _logger.LogError(e, "Failed to get manifest");

                return LeaseResult.Failed;
            }

            _logger.LogInformation("Fetched manifest {ManifestId} (Delta {IsDelta}) built on {CreationDate} containing {FileCount} files", manifest.ManifestId, manifest.IsDelta, manifest.CreationTime, manifest.Files.Count);
            _leaseStatusService.UpdateProgress(leaseId, 0, manifest.Files.Count, statusMessage);

            // Runs before BuildPatchService changes the folder, so a failure aborts before any
            // patching.
            var preUpdateScriptsSucceeded = await ScriptRunner.ExecuteScriptAsync(manifest.Scripts, ScriptType.PreUpdate, installationDirectory, _logger, scriptContext, cancellationToken);

            if (!preUpdateScriptsSucceeded)
            {
                _logger.LogError("Pre-update scripts failed");
                await _ipcHub.Clients.All.Notification("Chyba", "Aktualizace selhala", NotificationIcon.Error);

                return LeaseResult.Failed;
            }

            {
                // The callback confirms deletion of the installation folder; only interactive
                // requests prompt the user, non-interactive ones answer true without asking.
                var bps = new BuildPatchService(_logger, BuildPatchServiceMode.Update, installationDirectory, true, manifest, _gusStorageHttpClient, async () =>
                {
                    if (message.IsInteractive) return await _promptService.PromptConfirmation("Smazání složky", $"Proces aktualizace provede smazání složky \"{installationDirectory.FullName}\", chcete pokračovat? Odmítnutní neprovede aktualizaci.", true);
                    return true;
                });
                // Forwards patch progress to the lease status, reusing the same status text.
                bps.ProgressChanged += (progress, total) =>
                {
                    _leaseStatusService.UpdateProgress(leaseId, progress, total, statusMessage);
                };

                try
                {
                    await bps.DownloadManifest(cancellationToken);

                    // Both failure flags are cleared and saved right after patching succeeds,
                    // before config generation and post-update scripts; the record copy made by
                    // with replaces the local installation used later.
                    installation = installation with
                    {
                        RepairFailed = false,
                        UpdateFailed = false
                    };
                    await persistencyDb.UpdateInstallationAsync(installation);
                }
                catch (Exception e)
                {
                    // Records the failed update so the stored installation reflects it;
                    // RepairFailed is cleared in both branches.
                    installation = installation with
                    {
                        RepairFailed = false,
                        UpdateFailed = true
                    };
                    await persistencyDb.UpdateInstallationAsync(installation);

                    _logger.LogError(e, "BPS failed");
                    await _ipcHub.Clients.All.Notification("Chyba", "Aktualizace selhala", NotificationIcon.Error);

                    return LeaseResult.Failed;
                }

                // Only full manifests regenerate configuration files; delta updates leave the
                // existing ones as they are.
                if (!manifest.IsDelta)
                {
                    await ConfigGenerator.GenerateConfigurationFilesAsync(_logger, persistencyDb, branch, installationDirectory, installationConfiguration);
                }

                var postUpdateScriptsSucceeded = await ScriptRunner.ExecuteScriptAsync(manifest.Scripts, ScriptType.PostUpdate, installationDirectory, _logger, scriptContext, cancellationToken);
                if (!postUpdateScriptsSucceeded)
                {
                    _logger.LogError("Post-update scripts failed");
                    await _ipcHub.Clients.All.Notification("Chyba", "Aktualizace selhala", NotificationIcon.Error);

                    return LeaseResult.Failed;
                }

                _logger.LogInformation("Update completed");

                // A telemetry failure is only logged and does not fail the lease.
                if (!await _deviceTelemetryService.ReportInstallationAsync(installationDirectory, branch.BranchId, version.VersionName, ""))
                {
                    _logger.LogError("Telemetry reporting failed - see global log for details");
                }

                // Clearing LatestVersionId means a later request with VersionId -1 resolves to
                // GetVersionAsync(-1) until a newer version is recorded.
                await persistencyDb.UpdateInstallationAsync(installation with {VersionId = version.Id, LatestVersionId = null, NewVersionAvailable = false});

                _logger.LogInformation("Installation record with id {InstallationId} updated", installation.Id);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _logger.LogInformation("Updating uninstall records");

                    // Each size is cast to long before summing, so for example files of
                    // 3,000,000,000 and 2,000,000,000 bytes total 5,000,000,000; an empty manifest
                    // reports 0.
                    long installationSize = manifest.Files.Count > 0 ? manifest.Files.Sum(x => (long)x.FileSize) : 0;
                    RegistryUtils.UpdateUninstallEntry(_logger, installation.Id.ToString(), version, installationSize);
                }

                // Sent after the record is saved so clients reload the updated version.
                await _ipcHub.Clients.All.RefreshInstalledSoftware();

                if (message.StartAfterUpdate)
                {
                    var startExecutable = FileReference.Combine(installationDirectory, product.ProductExecutable);
                    // Product and installation arguments are joined with a space, e.g. "-a" and
                    // "-b" give "-a -b"; a null part concatenates as empty, leaving a stray space.
                    var startArguments = product.LaunchArguments + " " + installation.InstallationArguments;
                    // A request-supplied executable overrides both the path and the arguments; its
                    // arguments replace rather than append, and null becomes empty.
                    if (!string.IsNullOrEmpty(message.StartExecutable))
                    {
                        startExecutable = FileReference.Combine(installationDirectory, message.StartExecutable);
                        startArguments = message.StartArguments ?? "";
                    }

                    _logger.LogInformation("Launching {File} with arguments {Arguments}", startExecutable.FullName, startArguments);

                    if (!ProcessHelper.LaunchProcess(_logger, startExecutable.FullName, startArguments, installationDirectory.FullName, out var pid))
                    {
                        _logger.LogWarning("Failed to launch the process for Installation ID {Id}", installation.Id);
                        // The update is already applied and recorded at this point; only the
                        // launch is reported as failed.
                        return LeaseResult.Failed;
                    }

                    return new LeaseResult(new UpdateResult
                    {
                        InstallationId = installation.Id,
                        ProcessId = pid
                    });
                }
                else
                {
                    // ProcessId stays at its default since nothing was launched.
                    return new LeaseResult(new UpdateResult
                    {
                        InstallationId = installation.Id,
                    });
                }
            }
        }
        catch (Exception e)
        {
            // Rethrown so the caller still sees the exception; the finally block runs afterwards.
            _logger.LogError(e, "Uncaught exception");
            throw;
        }
        finally
        {
            // Runs on success, on every early return and on rethrown exceptions alike.
            _leaseStatusService.RemoveLease(leaseId);
        }
    }
}
