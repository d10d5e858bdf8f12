/*
 * Runs one adoption lease, which brings an existing installation folder under management by
 * repairing it against a server manifest for the chosen version. ExecuteAsync checks the folder,
 * the database entries and the running process, then builds the script context and fetches the
 * manifest. It runs the pre-repair scripts, downloads and patches files, writes config files and
 * runs the post-repair scripts. Only after all of these succeed does it report telemetry, store
 * the installation record, create shortcuts and uninstall entries, and optionally launch. Every
 * early return reports failure through a UI notification or the log, and the lease status entry is
 * removed on every exit.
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
/// Uses a logger created per lease, kept in a field that each ExecuteAsync call overwrites.
/// </summary>
internal class AdoptHandler : LeaseHandler<AdoptRequest> {
  private readonly ILeaseLoggerFactory _leaseLoggerFactory;
  private readonly IPersistencyDbProvider _persistencyDbProvider;
  private readonly IGusHttpClient _gusHttpClient;
  private readonly IGusStorageHttpClient _gusStorageHttpClient;
  private readonly IDeviceTelemetryService _deviceTelemetryService;
  private readonly IConfigurationService _configurationService;
  private readonly ILeaseStatusService _leaseStatusService;
  private readonly IHubContext<IpcHub, IIpcClient> _ipcHub;
  private readonly IPromptService _promptService;
  private ILogger _logger;

  public AdoptHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider,
    IGusHttpClient gusHttpClient, IDeviceTelemetryService deviceTelemetryService, IConfigurationService configurationService,
    IGusStorageHttpClient gusStorageHttpClient, ILeaseStatusService leaseStatusService, IHubContext<IpcHub, IIpcClient> ipcHub, IPromptService promptService) {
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

  protected override async Task<LeaseResult> ExecuteAsync(string leaseId, AdoptRequest message,
    CancellationToken cancellationToken) {
    var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
    try {
      // The logger is scoped to this lease id, so this lease's log lines go to the lease logger
      // factory created just above.
      _logger = leaseLoggerFactory.CreateLogger<AdoptHandler>();
      try {
        _logger.LogInformation("Starting adoption lease {LeaseId} - {@Data}", leaseId, message);
        _leaseStatusService.AddLease(leaseId);

        var installationDirectory = new DirectoryReference(message.InstallationPath);
        // A failure to create the folder is logged but does not stop the lease; the writability
        // check below decides whether to continue.
        try {
          DirectoryReference.CreateDirectory(installationDirectory);
        }
        catch (Exception ex) {
          _logger.LogError(ex, "Failed to create installation directory {InstallationPath}", installationDirectory);
        }

        var hasAccess = DirectoryReference.HasWriteAccess(installationDirectory);
        if (!hasAccess) {
          _logger.LogError("Installation directory {InstallationPath} is not writable", installationDirectory);
          await _ipcHub.Clients.All.Notification("Chyba", "Nemáte oprávnění k zápisu do složky instalace", NotificationIcon.Error);
          return LeaseResult.Failed;
        }

        // The database handle lives until the method ends, because config generation and storing
        // the installation record use it later.
        using var db = await _persistencyDbProvider.GetAsync(cancellationToken);
        var product = await db.GetProductAsync(message.ProductId);
        var branch = await db.GetBranchAsync(message.BranchId);
        var version = await db.GetVersionAsync(message.Versionid);
        // All three ids must resolve; if any one is missing, the lease fails before anything is
        // written to disk.
        if (product == null || branch == null || version == null) {
          _logger.LogError("Product, branch or version not found");
          await _ipcHub.Clients.All.Notification("Chyba", "Instalace nenalezena", NotificationIcon.Error);
          return LeaseResult.Failed;
        }

        var mainExecutablePath = FileReference.Combine(installationDirectory, product.ProductExecutable);
        // Adoption fails while the product's main executable is running from this folder, because
        // the repair below writes into the folder.
        if (ProcessHelper.IsProcessRunning(mainExecutablePath, out var _)) {
          _logger.LogError("Product is running, cannot adopt");
          await _ipcHub.Clients.All.Notification("Chyba", "Operaci nelze provést, tato aplikace je aktuálně spuštěna", NotificationIcon.Error);
          return LeaseResult.Failed;
        }

        var statusMessage = product.ProductName + " - Probíhá zavádění externí verze " + version.VersionName;
        // Progress starts at 0 of 1 because the file count is not known until the manifest
        // arrives.
        _leaseStatusService.UpdateProgress(leaseId, 0, 1, statusMessage);

        _logger.LogInformation("Building script context");
        var scriptContext = await ScriptRunner.BuildScriptContextAsync(_logger, _gusHttpClient, message.Persistency, installationDirectory,
          branch.BranchId, cancellationToken);
        _logger.LogInformation("Script context built: {@ScriptContext}", scriptContext);

        PublicManifestDto manifest;
        try {
          _logger.LogInformation("Fetching manifest");
          // The current version is sent empty, so the request names only the branch and the target
          // version.
          var buildManifestRequest = new BuildManifestRequest { LeaseId = leaseId, Branch = branch.BranchId.ToString(), CurrentVersion = "", TargetVersion = version.VersionName, VendorSpec = "" };
          manifest = await _gusHttpClient.BuildManifestAsync(buildManifestRequest, cancellationToken);
        }
        catch (Exception ex) {
          await _ipcHub.Clients.All.Notification("Chyba", "Selhalo stažení dat ze vzdáleného serveru", NotificationIcon.Error);
          _logger.LogError(ex, "Failed to get manifest");
          return LeaseResult.Failed;
        }

        _logger.LogInformation(
          "Fetched manifest {ManifestId} (Delta {IsDelta}) built on {CreationDate} containing {FileCount} files", manifest.ManifestId,
          manifest.IsDelta, manifest.CreationTime, manifest.Files.Count);

        // Resets the progress total to the manifest's file count; for example, 120 files gives 0
        // of 120.
        _leaseStatusService.UpdateProgress(leaseId, 0, manifest.Files.Count, statusMessage);

        // Runs the manifest's pre-repair scripts before any file is patched; a false result aborts
        // the lease and leaves the folder unpatched.
        var preInstallScriptsResult = await ScriptRunner.ExecuteScriptAsync(manifest.Scripts, ScriptType.PreRepair, installationDirectory, _logger,
          scriptContext, cancellationToken);

        if (!preInstallScriptsResult) {
          _logger.LogError("Pre-install scripts failed");

          await NotifyAdoptionFailed();

          return LeaseResult.Failed;
        }

        // The service runs in Repair mode against the installation folder and fetches files
        // through the storage client.
        var buildPatch = new BuildPatchService(
          _logger,
          BuildPatchServiceMode.Repair,
          installationDirectory,
          true,
          manifest,
          _gusStorageHttpClient, async () => {
            return await Task.FromResult(true);
          }
        );

        // Forwards each progress event to the lease status service with the same status message,
        // so the UI shows the product and version being adopted.
        buildPatch.ProgressChanged += (progress, total) => {
          _leaseStatusService.UpdateProgress(leaseId, progress, total, statusMessage);
        };

        await buildPatch.DownloadManifest(cancellationToken);
        
        // Config files are generated after the download, so files from the manifest do not
        // overwrite them.
        await ConfigGenerator.GenerateConfigurationFilesAsync(_logger, db, branch, installationDirectory, message.Persistency);

        var postInstallScriptsResult = await ScriptRunner.ExecuteScriptAsync(manifest.Scripts, ScriptType.PostRepair, installationDirectory, _logger,
          scriptContext, cancellationToken);

        // A post-repair script failure returns Failed after the files are already patched, and no
        // installation record is stored.
        if (!postInstallScriptsResult) {
          _logger.LogError("Post-repair scripts failed");

          await NotifyAdoptionFailed();

          return LeaseResult.Failed;
        }

        _logger.LogInformation("Adoption completed");

        // A telemetry failure is only logged; adoption still continues and succeeds.
        var telemetryResult = await _deviceTelemetryService.ReportInstallationAsync(installationDirectory, branch.BranchId, version.VersionName, "");

        if (!telemetryResult)
          _logger.LogError("Telemetry reporting failed - see global log for details");

        // The record is stored only after both script phases succeed, so a failed adoption leaves
        // no installation entry.
        var installationId = await StoreInstallationRecordAsync(db, message.ProductId, message.BranchId, message.Versionid, message.Persistency, message.LaunchArguments, installationDirectory,
          cancellationToken);
        _logger.LogInformation("Installation record stored with id {InstallationId}", installationId);

        if (message.DesktopShortcut) {
          // Joins the product's and the request's arguments with a space, for example "-a" and
          // "-b" give "-a -b".
          ShortcutUtils.CreateDesktopShortcut(product.ProductName, mainExecutablePath, installationDirectory, product.ShortcutIconIndex,
            string.Join(' ', product.LaunchArguments, message.LaunchArguments));

          _logger.LogInformation("Desktop shortcut created");
        }

        if (message.StartMenuShortcut) {
          ShortcutUtils.CreateStartMenuShortcut(product.ProductName, mainExecutablePath, installationDirectory, product.ShortcutIconIndex,
            string.Join(' ', product.LaunchArguments, message.LaunchArguments));

          _logger.LogInformation("Start menu shortcut created");
        }
        
        // Uninstall registry entries are created only on Windows.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
          _logger.LogInformation("Creating uninstall records");
          // The estimated size is the sum of the file sizes, accumulated as long; for example,
          // files of 1000 and 2500 bytes give 3500, and an empty list gives 0.
          var estimatedSize = manifest.Files.Count > 0 ? manifest.Files.Sum(x => (long)x.FileSize) : 0;
          RegistryUtils.CreateUninstallEntry(_logger, installationId.ToString(), installationDirectory, product, version, estimatedSize);
        }

        // Tells every connected client to reload its installed software list, so the new
        // installation appears.
        await _ipcHub.Clients.All.RefreshInstalledSoftware();

        if (message.LaunchAfterAdopt) {
          var arguments = product.LaunchArguments + " " + message.LaunchArguments;
          _logger.LogInformation("Launching {File} with arguments {Arguments}", mainExecutablePath.FullName, arguments);
          // If the launch fails, the lease returns Failed even though the installation record and
          // shortcuts already exist.
          if (!ProcessHelper.LaunchProcess(_logger, mainExecutablePath.FullName, arguments, installationDirectory.FullName, out int processId)) {
            _logger.LogWarning("Failed to launch the process Installation ID {Id}", installationId);
            return LeaseResult.Failed;
          }

          return new LeaseResult(new AdoptResult { InstallationId = installationId, ProcessId = processId });
        }

        return new LeaseResult(new AdoptResult { InstallationId = installationId });
      }
      catch (Exception ex) {
        _logger.LogError(ex, "Uncaught exception");
        throw;
      } finally {
        // Runs on every return or exception from the inner block, so the lease registered at the
        // start is always removed from the status service.
        _leaseStatusService.RemoveLease(leaseId);
      }

      // Local helper shared by the two script-failure paths.
      Task NotifyAdoptionFailed() {
        return _ipcHub.Clients.All.Notification("Chyba", "Přidání selhalo", NotificationIcon.Error);
      }
    }
    finally {
      // Disposes the per-lease logger factory after the inner block finishes, whatever the
      // outcome.
      leaseLoggerFactory?.Dispose();
    }
  }

  /// <summary>
  /// Inserts the installation row and then writes each persistency pair twice, once scoped to the
  /// new installation id and once globally. An empty dictionary writes no configuration. The row
  /// starts with no newer version flagged.
  /// </summary>
  private async Task<int> StoreInstallationRecordAsync(IPersistencyDb db, int productId, int branchId, int versionId, Dictionary<string, string> persistency, string launchArguments, DirectoryReference installationDirectory,
    CancellationToken cancellationToken) {
    var installation = new InstallationRow {
      ProductId = productId,
      BranchId = branchId,
      VersionId = versionId,
      InstallationPath = installationDirectory.FullName,
      InstallationArguments = launchArguments,
      NewVersionAvailable = false,
      LatestVersionId = null,
    };

    var installationId = await db.InsertInstallationAsync(installation);
    foreach (var keyValue in persistency) {
      await _configurationService.SetInstallationConfigurationAsync(installationId, keyValue.Key, keyValue.Value, cancellationToken);
      await _configurationService.SetGlobalConfigurationAsync(keyValue.Key, keyValue.Value, cancellationToken);
    }
    
    return installationId;
  }
}

/// <summary>
/// Input for an adoption lease; Persistency defaults to an empty dictionary, so omitting it stores
/// no configuration.
/// </summary>
public class AdoptRequest {
  public string InstallationPath { get; set; } = "";
  public int ProductId { get; set; }
  public int BranchId { get; set; }
  public int Versionid { get; set; }
  public bool DesktopShortcut { get; set; }
  public bool StartMenuShortcut { get; set; }
  public bool LaunchAfterAdopt { get; set; }

  public string LaunchArguments { get; set; } = "";

  public Dictionary<string, string> Persistency { get; set; } = new Dictionary<string, string>();
}

/// <summary>
/// ProcessId stays 0 unless the product was launched after adoption.
/// </summary>
public class AdoptResult {
  public int InstallationId { get; set; }
  public int ProcessId { get; set; }
}
