/*
 * Runs an uninstall lease. It loads the installation with its product, branch and version,
 * optionally waits for a process to exit, and refuses while the product is running. It fetches
 * uninstall scripts, going on with none if that fails, and runs the pre-uninstall scripts. It then
 * deletes the installation folder and the shortcuts, and on Windows the uninstall registry entry,
 * before running post-uninstall scripts from the parent folder, reporting telemetry and deleting
 * the database records. The lease status is registered at the start and removed in finally, and
 * failures reach IPC clients as error notifications.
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

internal class UninstallHandler : LeaseHandler<UninstallRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly IPersistencyDbProvider _persistencyDbProvider;
    private readonly IGusHttpClient _gusHttpClient;
    private readonly IDeviceTelemetryService _deviceTelemetryService;
    private readonly IConfigurationService _configurationService;
    private readonly ILeaseStatusService _leaseStatusService;
    private readonly IHubContext<IpcHub, IIpcClient> _ipcHub;

    public UninstallHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider, IGusHttpClient gusHttpClient, IDeviceTelemetryService deviceTelemetryService, IConfigurationService configurationService, ILeaseStatusService leaseStatusService, IHubContext<IpcHub, IIpcClient> ipcHub)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _persistencyDbProvider = persistencyDbProvider;
        _gusHttpClient = gusHttpClient;
        _deviceTelemetryService = deviceTelemetryService;
        _configurationService = configurationService;
        _leaseStatusService = leaseStatusService;
        _ipcHub = ipcHub;
    }

    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, UninstallRequest message, CancellationToken cancellationToken)
    {
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        var logger = leaseLoggerFactory.CreateLogger<UninstallHandler>();

        try
        {
            logger.LogInformation("Starting uninstallation lease {LeaseId} - {@Data}", leaseId, message);
            _leaseStatusService.AddLease(leaseId);

            using var db = await _persistencyDbProvider.GetAsync(cancellationToken);

            var installation = await db.GetInstallationAsync(message.InstallationId);
            // The dependent lookups are skipped when the installation is missing; all four must
            // exist to go on.
            var product = installation == null ? null : await db.GetProductAsync(installation.ProductId);
            var branch = installation == null ? null : await db.GetBranchAsync(installation.BranchId);
            var version = installation == null ? null : await db.GetVersionAsync(installation.VersionId);

            if (installation == null || product == null || branch == null || version == null)
            {
                logger.LogError("Installation, product, branch or version not found");
                await _ipcHub.Clients.All.Notification("Chyba", "Instalace nenalezena", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            // A nonzero WaitProcessId waits for that process to exit before the running check;
            // zero skips the wait.
            if (message.WaitProcessId != 0)
            {
                await ProcessHelper.WaitForProcessExitAsync(logger, message.WaitProcessId, cancellationToken);
            }

            var installationDirectory = new DirectoryReference(installation.InstallationPath);
            // Checked by the path of the product's executable inside the installation folder.
            if (ProcessHelper.IsProcessRunning(FileReference.Combine(installationDirectory, product.ProductExecutable), out _))
            {
                logger.LogError("Product is running, cannot uninstall");
                await _ipcHub.Clients.All.Notification("Chyba", "Operaci nelze provést, tato aplikace je aktuálně spuštěna", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            _leaseStatusService.UpdateProgress(leaseId, 0, 1, $"{product.ProductName} - Probíhá odinstalace");

            Dictionary<ScriptType, Script> scripts;
            try
            {
                // A null answer becomes an empty dictionary, the same as a failed fetch.
                scripts = await _gusHttpClient.GetUninstallScriptsAsync(branch.BranchId, version.VersionName, cancellationToken) ?? [];
            }
            catch (Exception ex)
            {
                // A failed script fetch does not stop the uninstall; it goes on with no scripts.
                logger.LogError(ex, "Failed to fetch uninstall scripts, continuing without them");
                scripts = [];
            }

            var installationConfiguration = await _configurationService.GetInstallationConfigurationAsync(installation.Id, cancellationToken);
            // Built while the installation folder still exists; both script phases share this
            // context.
            var scriptContext = await ScriptRunner.BuildScriptContextAsync(logger, _gusHttpClient, installationConfiguration, installationDirectory, branch.BranchId, cancellationToken);

            if (!await ScriptRunner.ExecuteScriptAsync(scripts, ScriptType.PreUninstall, installationDirectory, logger, scriptContext, cancellationToken))
            {
                logger.LogError("Pre-uninstall scripts failed");
                await _ipcHub.Clients.All.Notification("Chyba", "Odinstalace selhala", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            // Deletes the whole installation folder recursively. From here on, a failing step
            // returns with the folder gone but the database record still present.
            BuildPatchService.DeleteDirectoryRefChecked(installationDirectory, true, logger);

            ShortcutUtils.RemoveDesktopShortcut(product.ProductName);
            ShortcutUtils.RemoveStartMenuShortcut(product.ProductName);

            // The registry entry is keyed by the local installation id as text.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                logger.LogInformation("Removing uninstall records");
                RegistryUtils.RemoveUninstallEntry(logger, installation.Id.ToString());
            }

            // Runs from the parent folder because the installation folder was deleted above.
            if (!await ScriptRunner.ExecuteScriptAsync(scripts, ScriptType.PostUninstall, installationDirectory.ParentDirectory!, logger, scriptContext, cancellationToken))
            {
                logger.LogError("Post-uninstall scripts failed");
                await _ipcHub.Clients.All.Notification("Chyba", "Odinstalace selhala", NotificationIcon.Error);
                return LeaseResult.Failed;
            }

            logger.LogInformation("Uninstallation completed");

            // A telemetry failure is only logged; the records are still removed.
            if (!await _deviceTelemetryService.ReportUninstallationAsync(installationDirectory, branch.BranchId, version.VersionName, ""))
            {
                logger.LogError("Telemetry reporting failed - see global log for details");
            }

            // Reuses ForgetHandler's delete, so the configuration rows go before the installation
            // record.
            await ForgetHandler.DeleteRecordAsync(db, installation.Id);

            logger.LogInformation("Installation record with id {InstallationId} removed", installation.Id);

            await _ipcHub.Clients.All.RefreshInstalledSoftware();

            return new LeaseResult(new UninstallResult { InstallationId = installation.Id });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Uncaught exception");
            throw;
        }
        finally
        {
            // Removes the status entry on every exit, including early returns and exceptions.
            _leaseStatusService.RemoveLease(leaseId);
        }
    }
}

public class UninstallRequest
{
    public int InstallationId { get; set; }

    /// <summary>
    /// Wait for process id (0 for don't wait)
    /// </summary>
    public int WaitProcessId { get; set; }
}

public class UninstallResult
{
    public int InstallationId { get; set; }
}
