/*
 * Installs a product version into a chosen folder as one lease, reporting progress, errors and the
 * outcome. It resolves product, branch and version from the local database, fetches a file
 * manifest from the remote service, runs pre-install scripts, downloads the manifest's files
 * through BuildPatchService, writes configuration files and runs post-install scripts, in that
 * order. After these succeed it reports telemetry, stores an installation row with its persistency
 * values, creates the requested shortcuts and, on Windows, an uninstall entry, then optionally
 * launches the program. Each handled failure notifies all IPC clients and returns
 * LeaseResult.Failed; lease status is added near the start and removed in the finally block.
 */
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Ipc;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Services;
using JALTENIA.UpdateClient.Service.Utilities;

using Klukule.IO;

using Microsoft.AspNetCore.SignalR;
using System.Runtime.InteropServices;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

internal class InstallationHandler : LeaseHandler<InstallationRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly IPersistencyDbProvider _persistencyDbProvider;
    private readonly IGusHttpClient _gusHttpClient;
    private readonly IGusStorageHttpClient _gusStorageHttpClient;
    private readonly IDeviceTelemetryService _deviceTelemetryService;
    private readonly Configuration.IConfigurationService _configurationService;
    private readonly ILeaseStatusService _leaseStatusService;
    private readonly IHubContext<IpcHub, IIpcClient> _ipcHub;
    private readonly IPromptService _promptService;

    /// <summary>
    /// Not set by the constructor; each ExecuteAsync call assigns it a logger from that lease's own
    /// logger factory.
    /// </summary>
    private ILogger _logger;

    public InstallationHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider, IGusHttpClient gusHttpClient, IDeviceTelemetryService deviceTelemetryService, Configuration.IConfigurationService configurationService, IGusStorageHttpClient gusStorageHttpClient, ILeaseStatusService leaseStatusService, IHubContext<IpcHub, IIpcClient> ipcHub, IPromptService promptService)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _persistencyDbProvider = persistencyDbProvider;
        _gusHttpClient = gusHttpClient;
        _deviceTelemetryService = deviceTelemetryService;
        _configurationService = configurationService;
        _gusStorageHttpClient = gusStorageHttpClient;
        _leaseStatusService = leaseStatusService;
        _ipcHub = ipcHub;
        _promptService = promptService;
    }

    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, InstallationRequest message, CancellationToken cancellationToken)
    {
        // The per-lease factory is disposed when ExecuteAsync returns, so loggers made from it
        // belong to this call only.
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        _logger = leaseLoggerFactory.CreateLogger<InstallationHandler>();

        try
        {
            _logger.LogInformation("Starting installation lease {LeaseId} - {@Data}", leaseId, message);

            // Registers the lease for status tracking; the finally block removes it on every exit,
            // including early returns and rethrown exceptions.
            _leaseStatusService.AddLease(leaseId);

            var installationDirectory = new DirectoryReference(message.InstallationPath);

            // Create directory if not exists
            try
            {
                // A failure to create the folder is only logged; the write-access check below is
                // what ends the install when the folder cannot be used.
                DirectoryReference.CreateDirectory(installationDirectory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create installation directory {InstallationPath}", installationDirectory);
            }

            // Check if write access
            if (!DirectoryReference.HasWriteAccess(installationDirectory))
            {
                _logger.LogError("Installation directory {InstallationPath} is not writable", installationDirectory);

                // Clients.All sends the notification to every connected IPC client, not only the
                // one that requested the lease.
                await _ipcHub.Clients.All.Notification("Chyba", "Nemáte oprávnění k zápisu do složky instalace", NotificationIcon.Error);

                return LeaseResult.Failed;
            }

            using (var db = await _persistencyDbProvider.GetAsync(cancellationToken))
            {
                var product = await db.GetProductAsync(message.ProductId);
                var branch = await db.GetBranchAsync(message.BranchId);
                var version = await db.GetVersionAsync(message.Versionid);

                // All three rows must exist; if any is missing the lease ends before progress is
                // reported or any remote call is made.
                if (product == null || branch == null || version == null)
                {
                    _logger.LogError("Product, branch or version not found");

                    await _ipcHub.Clients.All.Notification("Chyba", "Instalace nenalezena", NotificationIcon.Error);

                    return LeaseResult.Failed;
                }

                var statusMessage = $"{product.ProductName} - Probíhá instalace verze {version.VersionName}";

                // Progress starts at 0 of 1 because the file count is unknown until the manifest
                // arrives; it is reset to 0 of the manifest's file count once the manifest is
                // fetched.
                _leaseStatusService.UpdateProgress(leaseId, 0, 1, statusMessage);

                _logger.LogInformation("Building script context");

                // The script context is built once, before the manifest fetch, and is shared by
                // the pre-install and post-install script runs.
                var scriptContext = await ScriptRunner.BuildScriptContextAsync(_logger, _gusHttpClient, message.Persistency, installationDirectory, branch.BranchId, cancellationToken);

                _logger.LogInformation("Script context built: {@ScriptContext}", scriptContext);

                PublicManifestDto manifest;

                try
                {
                    _logger.LogInformation("Fetching manifest");

                    // CurrentVersion and VendorSpec are sent as empty strings, and Branch as the
                    // branch id converted to text.
                    var manifestRequest = new BuildManifestRequest
                    {
                        LeaseId = leaseId,
                        Branch = branch.BranchId.ToString(),
                        CurrentVersion = "",
                        TargetVersion = version.VersionName,
                        VendorSpec = ""
                    };

                    manifest = await _gusHttpClient.BuildManifestAsync(manifestRequest, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Any exception from the fetch, including one from cancellation, becomes a
                    // Failed result here instead of being rethrown.
                    await _ipcHub.Clients.All.Notification("Chyba", "Selhalo stažení dat ze vzdáleného serveru", NotificationIcon.Error);

                    _logger.LogError(ex, "Failed to get manifest");
                    return LeaseResult.Failed;
                }

                _logger.LogInformation("Fetched manifest {ManifestId} (Delta {IsDelta}) built on {CreationDate} containing {FileCount} files", manifest.ManifestId, manifest.IsDelta, manifest.CreationTime, manifest.Files.Count);

                // Update overall progress
                _leaseStatusService.UpdateProgress(leaseId, 0, manifest.Files.Count, statusMessage);

                // Pre-install scripts run before any file is downloaded; a false result ends the
                // lease before BuildPatchService is created.
                var preInstallScriptsSucceeded = await ScriptRunner.ExecuteScriptAsync(manifest.Scripts, ScriptType.PreInstall, installationDirectory, _logger, scriptContext, cancellationToken);

                if (!preInstallScriptsSucceeded)
                {
                    _logger.LogError("Pre-install scripts failed");

                    await _ipcHub.Clients.All.Notification("Chyba", "Instalace selhala", NotificationIcon.Error);

                    return LeaseResult.Failed;
                }

                // The callback is handed to BuildPatchService and shows a confirmation prompt
                // saying existing files in the installation folder will be deleted; true and 60000
                // are passed to PromptConfirmation as given.
                var buildPatchService = new BuildPatchService(_logger, BuildPatchServiceMode.Install, installationDirectory, true, manifest, _gusStorageHttpClient, async () =>
                {
                    return await _promptService.PromptConfirmation("Smazání složky", $"Zvolená instalační složka \"{installationDirectory.FullName}\" již obsahuje soubory, které budou během instalace smazány. Chcete pokračovat? Odmítnutí ukončí proces instalace.", true, 60000);
                });

                // Download progress from BuildPatchService replaces the per-file count set above,
                // keeping the same status text.
                buildPatchService.ProgressChanged += (progress, total) =>
                {
                    _leaseStatusService.UpdateProgress(leaseId, progress, total, statusMessage);
                };

                var result = await buildPatchService.DownloadManifest(cancellationToken);

                // A false result is treated as the user declining the deletion prompt, so the
                // lease fails with a warning notification instead of an error.
                if (!result)
                {
                    _logger.LogWarning("Installation was canceled: user declined to delete existing files");

                    await _ipcHub.Clients.All.Notification("Instalace zrušena", "Instalace byla zrušena", NotificationIcon.Warning);

                    return LeaseResult.Failed;
                }

                // Configuration files are written after the download and before post-install
                // scripts, so they already exist when those scripts run.
                await ConfigGenerator.GenerateConfigurationFilesAsync(_logger, db, branch, installationDirectory, message.Persistency);

                var postInstallScriptsSucceeded = await ScriptRunner.ExecuteScriptAsync(manifest.Scripts, ScriptType.PostInstall, installationDirectory, _logger, scriptContext, cancellationToken);

                if (!postInstallScriptsSucceeded)
                {
                    _logger.LogError("Post-install scripts failed");

                    await _ipcHub.Clients.All.Notification("Chyba", "Instalace selhala", NotificationIcon.Error);

                    return LeaseResult.Failed;
                }

                _logger.LogInformation("Installation completed");

                var telemetryReported = await _deviceTelemetryService.ReportInstallationAsync(installationDirectory, branch.BranchId, version.VersionName, "");

                // Telemetry failure is only logged; the installation continues and can still
                // succeed.
                if (!telemetryReported)
                {
                    _logger.LogError("Telemetry reporting failed - see global log for details");
                }

                // The record is stored only after every install step has succeeded; its id keys
                // the uninstall entry and is returned in the result.
                var installationId = await StoreInstallationRecordAsync(db, message.ProductId, message.BranchId, message.Versionid, message.Persistency, message.LaunchArguments, installationDirectory, cancellationToken);

                _logger.LogInformation("Installation record stored with id {InstallationId}", installationId);

                if (message.DesktopShortcut)
                {
                    // Shortcut arguments join the product's arguments and the request's arguments
                    // with one space, e.g. "-a" and "" give "-a ".
                    ShortcutUtils.CreateDesktopShortcut(product.ProductName, FileReference.Combine(installationDirectory, product.ProductExecutable), installationDirectory, product.ShortcutIconIndex, string.Join(' ', product.LaunchArguments, message.LaunchArguments));

                    _logger.LogInformation("Desktop shortcut created");
                }

                if (message.StartMenuShortcut)
                {
                    ShortcutUtils.CreateStartMenuShortcut(product.ProductName, FileReference.Combine(installationDirectory, product.ProductExecutable), installationDirectory, product.ShortcutIconIndex, string.Join(' ', product.LaunchArguments, message.LaunchArguments));

                    _logger.LogInformation("Start menu shortcut created");
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {

                    _logger.LogInformation("Creating uninstall records");

                    // Sizes are summed as long; file sizes 100, 200 and 300 give an estimate of
                    // 600, and an empty manifest gives 0.
                    long estimatedSize = manifest.Files.Count > 0 ? manifest.Files.Sum(x => (long)x.FileSize) : 0;

                    RegistryUtils.CreateUninstallEntry(_logger, installationId.ToString(), installationDirectory, product, version, estimatedSize);
                }

                // Clients are told to refresh installed software before the optional launch, so
                // the new installation is listed even if the launch fails.
                await _ipcHub.Clients.All.RefreshInstalledSoftware();

                if (message.LaunchAfterInstall)
                {
                    var executableFile = FileReference.Combine(installationDirectory, product.ProductExecutable);
                    // Plain concatenation gives the same text as the string.Join used for the
                    // shortcuts.
                    var launchArgs = product.LaunchArguments + " " + message.LaunchArguments;

                    _logger.LogInformation("Launching {File} with arguments {Arguments}", executableFile.FullName, launchArgs);

                    if (!ProcessHelper.LaunchProcess(_logger, executableFile.FullName, launchArgs, installationDirectory.FullName, out int processId))
                    {
                        _logger.LogWarning("Failed to launch the process Installation ID {Id}", installationId);

                        // A launch failure makes the lease Failed, while the stored record,
                        // shortcuts and uninstall entry stay in place.
                        return LeaseResult.Failed;
                    }

                    return new LeaseResult(new InstallationResult
                    {
                        InstallationId = installationId,
                        ProcessId = processId
                    });
                }

                return new LeaseResult(new InstallationResult
                {
                    InstallationId = installationId
                });
            }
        }
        catch (Exception ex)
        {
            // Logged to the lease log and rethrown, so the caller still sees the exception; the
            // finally block still removes the lease status.
            _logger.LogError(ex, "Uncaught exception");

            throw;
        }
        finally
        {
            _leaseStatusService.RemoveLease(leaseId);
        }
    }

    /// <summary>
    /// Inserts the installation row first, then writes each persistency pair both as configuration
    /// of the new installation id and as global configuration; an empty dictionary writes no
    /// configuration. The row starts with NewVersionAvailable false and no latest version id.
    /// </summary>
    private async Task<int> StoreInstallationRecordAsync(IPersistencyDb db, int productId, int branchId, int versionId, Dictionary<string, string> persistency, string launchArguments, DirectoryReference installationDirectory, CancellationToken cancellationToken)
    {
        var installation = new InstallationRow
        {
            ProductId = productId,
            BranchId = branchId,
            VersionId = versionId,
            InstallationPath = installationDirectory.FullName,
            InstallationArguments = launchArguments,
            NewVersionAvailable = false,
            LatestVersionId = null
        };

        var installationId = await db.InsertInstallationAsync(installation);

        foreach (var pair in persistency)
        {
            await _configurationService.SetInstallationConfigurationAsync(installationId, pair.Key, pair.Value, cancellationToken);
            await _configurationService.SetGlobalConfigurationAsync(pair.Key, pair.Value, cancellationToken);
        }

        return installationId;
    }
}

/// <summary>
/// Describes what to install and where; Persistency feeds script context building, configuration
/// file generation and the stored configuration values.
/// </summary>
public class InstallationRequest
{
    public int ProductId { get; set; }
    public int BranchId { get; set; }
    public int Versionid { get; set; }
    public string InstallationPath { get; set; } = "";
    public Dictionary<string, string> Persistency { get; set; } = new Dictionary<string, string>();
    public bool DesktopShortcut { get; set; }
    public bool StartMenuShortcut { get; set; }
    public bool LaunchAfterInstall { get; set; }
    public string LaunchArguments { get; set; } = "";
}

/// <summary>
/// ProcessId is set only when LaunchAfterInstall started the program; otherwise it keeps its
/// default of 0.
/// </summary>
public class InstallationResult
{
    public int InstallationId { get; set; }
    public int ProcessId { get; set; }
}
