/*
 * Runs a repair lease that rewrites an installation's files to match its recorded version. It
 * loads the installation, version, branch and product, checks that the folder is writable and that
 * the product is not running, builds a script context and fetches a manifest for the whole
 * version. It then runs, in order, the pre-repair scripts, the build-patch download in Repair
 * mode, configuration-file generation and the post-repair scripts. Progress goes through the lease
 * status service, registered at the start and removed in finally, and failures reach IPC clients
 * as error notifications. On success it can launch the product or a requested executable.
 */
using JALTENIA.UpdateClient.Service.Configuration;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Ipc;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.AspNetCore.SignalR;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Brings an installation back to the files of its installed version from a full manifest.
/// </summary>
internal class RepairHandler : LeaseHandler<RepairRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly IPersistencyDbProvider _persistencyDbProvider;
    private readonly IGusHttpClient _gusHttpClient;
    private readonly IGusStorageHttpClient _gusStorageHttpClient;
    private readonly IConfigurationService _configurationService;
    private readonly ILeaseStatusService _leaseStatusService;
    private readonly IHubContext<IpcHub, IIpcClient> _ipcHub;

    public RepairHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider, IGusHttpClient gusHttpClient, IConfigurationService configurationService, IGusStorageHttpClient gusStorageHttpClient, ILeaseStatusService leaseStatusService, IHubContext<IpcHub, IIpcClient> ipcHub)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _persistencyDbProvider = persistencyDbProvider;
        _gusHttpClient = gusHttpClient;
        _configurationService = configurationService;
        _gusStorageHttpClient = gusStorageHttpClient;
        _leaseStatusService = leaseStatusService;
        _ipcHub = ipcHub;
    }

    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, RepairRequest message, CancellationToken cancellationToken)
    {
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        var logger = leaseLoggerFactory.CreateLogger<RepairHandler>();

        try
        {
            logger.LogInformation("Starting repair lease {LeaseId} - {@Data}", leaseId, message);
            // Registered first, so every exit path, including early failures, pairs it with the
            // RemoveLease in finally.
            _leaseStatusService.AddLease(leaseId);

            using var db = await _persistencyDbProvider.GetAsync(cancellationToken);

            var installation = await db.GetInstallationAsync(message.InstallationId);
            if (installation == null)
            {
                logger.LogError("Installation not found");
                await _ipcHub.Clients.All.Notification("Chyba", "Instalace nenalezena", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            var version = await db.GetVersionAsync(installation.VersionId);
            var branch = await db.GetBranchAsync(installation.BranchId);
            var product = await db.GetProductAsync(installation.ProductId);

            if (branch == null || product == null || version == null)
            {
                logger.LogError("Branch, version or product not found");
                await _ipcHub.Clients.All.Notification("Chyba", "Instalace nenalezena", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            var installationDirectory = new DirectoryReference(installation.InstallationPath);
            // A failure to create the folder is only logged; the write-access check below decides
            // whether the repair goes on.
            try
            {
                DirectoryReference.CreateDirectory(installationDirectory);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to create installation directory {InstallationPath}", installationDirectory);
            }

            if (!installationDirectory.HasWriteAccess())
            {
                logger.LogError("Installation directory {InstallationPath} is not writable", installationDirectory);
                await _ipcHub.Clients.All.Notification("Chyba", "Nemáte oprávnění k zápisu do složky instalace", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            // A nonzero WaitProcessId first waits for that process to exit; zero skips the wait.
            if (message.WaitProcessId != 0)
            {
                await ProcessHelper.WaitForProcessExitAsync(logger, message.WaitProcessId, cancellationToken);
            }

            var executable = FileReference.Combine(installationDirectory, product.ProductExecutable);
            // The repair is refused while the product's executable is running, since its files are
            // about to be replaced.
            if (ProcessHelper.IsProcessRunning(executable, out _))
            {
                logger.LogError("Product is running, cannot repair");
                await _ipcHub.Clients.All.Notification("Chyba", "Operaci nelze provést, tato aplikace je aktuálně spuštěna", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            var statusMessage = $"{product.ProductName} - Probíhá oprava verze {version.VersionName}";
            // Shows 0 of 1 until the manifest's file count is known.
            _leaseStatusService.UpdateProgress(leaseId, 0, 1, statusMessage);

            // The installation configuration feeds both the script context and the configuration
            // files generated after the download.
            var installationConfiguration = await _configurationService.GetInstallationConfigurationAsync(installation.Id, cancellationToken);

            logger.LogInformation("Building script context");
            var scriptContext = await ScriptRunner.BuildScriptContextAsync(logger, _gusHttpClient, installationConfiguration, installationDirectory, branch.BranchId, cancellationToken);
            logger.LogInformation("Script context built: {@ScriptContext}", scriptContext);

            PublicManifestDto manifest;
            try
            {
                logger.LogInformation("Fetching manifest");
                // An empty CurrentVersion requests a manifest of the whole target version rather
                // than a change set from some other version.
                var request = new BuildManifestRequest
                {
                    LeaseId = leaseId,
                    Branch = branch.BranchId.ToString(),
                    CurrentVersion = "",
                    TargetVersion = version.VersionName,
                    VendorSpec = ""
                };

                manifest = await _gusHttpClient.BuildManifestAsync(request, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any fetch failure ends the lease before any script runs or any file changes.
                await _ipcHub.Clients.All.Notification("Chyba", "Selhalo stažení dat ze vzdáleného serveru", NotificationIcon.Error);
                logger.LogError(ex, "Failed to get manifest");
                return LeaseResult.Failed;
            }

            logger.LogInformation("Fetched manifest {ManifestId} (Delta {IsDelta}) built on {CreationDate} containing {FileCount} files", manifest.ManifestId, manifest.IsDelta, manifest.CreationTime, manifest.Files.Count);
            // The progress total switches to the manifest's file count; download events then
            // report against their own totals.
            _leaseStatusService.UpdateProgress(leaseId, 0, manifest.Files.Count, statusMessage);

            // Pre-repair scripts run before any file is touched; if they fail, the patch step
            // never starts.
            if (!await ScriptRunner.ExecuteScriptAsync(manifest.Scripts, ScriptType.PreRepair, installationDirectory, logger, scriptContext, cancellationToken))
            {
                logger.LogError("Pre-repair scripts failed");
                await _ipcHub.Clients.All.Notification("Chyba", "Oprava selhala", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            var bps = new BuildPatchService(logger, BuildPatchServiceMode.Repair, installationDirectory, false, manifest, _gusStorageHttpClient);
            // Forwards each download progress report to the lease status under the same status
            // message.
            bps.ProgressChanged += (progress, total) =>
            {
                _leaseStatusService.UpdateProgress(leaseId, progress, total, statusMessage);
            };

            try
            {
                await bps.DownloadManifest(cancellationToken);
                // Success clears both failure flags, so a repair also clears an earlier failed
                // update; later steps use this updated record.
                installation = installation with { RepairFailed = false, UpdateFailed = false };
                await db.UpdateInstallationAsync(installation);
            }
            catch (Exception ex)
            {
                // Only RepairFailed is set here; UpdateFailed keeps its earlier value. The
                // exception is logged and the lease returns Failed instead of throwing.
                await db.UpdateInstallationAsync(installation with { RepairFailed = true });

                logger.LogError(ex, "BPS failed");
                await _ipcHub.Clients.All.Notification("Chyba", "Oprava selhala", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            // Generated after the download, so these files are written after the manifest's files
            // are in place.
            await ConfigGenerator.GenerateConfigurationFilesAsync(logger, db, branch, installationDirectory, installationConfiguration);

            // A post-repair script failure fails the lease even though the files are already
            // repaired and the failure flags are cleared.
            if (!await ScriptRunner.ExecuteScriptAsync(manifest.Scripts, ScriptType.PostRepair, installationDirectory, logger, scriptContext, cancellationToken))
            {
                logger.LogError("Post-repair scripts failed");
                await _ipcHub.Clients.All.Notification("Chyba", "Oprava selhala", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            logger.LogInformation("Repair completed");

            // Clients refresh before any launch, so their list shows the repaired state whatever
            // happens with the launch.
            await _ipcHub.Clients.All.RefreshInstalledSoftware();

            // Without StartAfterUpdate the result carries no ProcessId.
            if (!message.StartAfterUpdate)
            {
                return new LeaseResult(new RepairResult { InstallationId = installation.Id });
            }

            var startExecutable = executable;
            // Product and installation arguments are joined with one space; for example, "-a" and
            // "" give "-a ".
            var startArguments = product.LaunchArguments + " " + installation.InstallationArguments;
            // A requested StartExecutable, taken relative to the installation folder, replaces
            // both the executable and its arguments; null StartArguments becomes an empty string.
            if (!string.IsNullOrEmpty(message.StartExecutable))
            {
                startExecutable = FileReference.Combine(installationDirectory, message.StartExecutable);
                startArguments = message.StartArguments ?? "";
            }

            logger.LogInformation("Launching {File} with arguments {Arguments}", startExecutable.FullName, startArguments);

            // A launch failure fails the lease even though the repair succeeded and clients were
            // already told to refresh.
            if (!ProcessHelper.LaunchProcess(logger, startExecutable.FullName, startArguments, installationDirectory.FullName, out var pid))
            {
                logger.LogWarning("Failed to launch the process for Installation ID {Id}", installation.Id);
                return LeaseResult.Failed;
            }

            return new LeaseResult(new RepairResult { InstallationId = installation.Id, ProcessId = pid });
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged and rethrown; the finally block still removes the lease
            // status.
            logger.LogError(ex, "Uncaught exception");
            throw;
        }
        finally
        {
            _leaseStatusService.RemoveLease(leaseId);
        }
    }
}
