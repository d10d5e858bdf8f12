/*
 * Runs a forget lease. It loads one installation record, deletes its persisted configuration rows
 * and then the record itself through DeleteRecordAsync, and broadcasts a refresh to IPC clients.
 * Files on disk, shortcuts and registry entries stay as they are. UninstallHandler calls
 * DeleteRecordAsync as its last database step, so both paths remove rows in the same order.
 */
using JALTENIA.UpdateClient.Service.Ipc;
using JALTENIA.UpdateClient.Service.Persistency;
using Microsoft.AspNetCore.SignalR;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Drops an installation record and its configuration rows without touching any file.
/// </summary>
internal class ForgetHandler : LeaseHandler<ForgetRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly IPersistencyDbProvider _persistencyDbProvider;
    private readonly IHubContext<IpcHub, IIpcClient> _ipcHub;

    public ForgetHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider, IHubContext<IpcHub, IIpcClient> ipcHub)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _persistencyDbProvider = persistencyDbProvider;
        _ipcHub = ipcHub;
    }

    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, ForgetRequest message, CancellationToken cancellationToken)
    {
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        var logger = leaseLoggerFactory.CreateLogger<ForgetHandler>();

        try
        {
            logger.LogInformation("Starting forget lease {LeaseId} - {@Data}", leaseId, message);

            using var db = await _persistencyDbProvider.GetAsync(cancellationToken);

            var installation = await db.GetInstallationAsync(message.InstallationId);
            // An unknown id fails the lease without notifying any client.
            if (installation == null)
            {
                logger.LogWarning("Installation ID {Id} not found", message.InstallationId);
                return LeaseResult.Failed;
            }

            await DeleteRecordAsync(db, installation.Id);

            logger.LogInformation("Installation record {Id} at {InstallationPath} forgotten", installation.Id, installation.InstallationPath);

            // Sent after the delete, so clients reload a list that no longer holds the record.
            await _ipcHub.Clients.All.RefreshInstalledSoftware();

            return new LeaseResult(new ForgetResult { InstallationId = installation.Id });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Uncaught exception");
            throw;
        }
    }

    /// <summary>
    /// Deletes the installation record and its configuration rows; uninstall ends with this too.
    /// </summary>
    public static async Task DeleteRecordAsync(IPersistencyDb db, int installationId)
    {
        // Child rows are deleted first, one call per row; with no rows, the loop is skipped and
        // the record is deleted straight away. If a delete throws midway, the record stays in
        // place along with the rows not yet deleted.
        foreach (var row in await db.GetInstallationPersistencyAsync(installationId))
        {
            await db.DeleteInstallationPersistencyAsync(row.Id);
        }

        await db.DeleteInstallationAsync(installationId);
    }
}

public class ForgetRequest
{
    public int InstallationId { get; set; }
}

public class ForgetResult
{
    public int InstallationId { get; set; }
}
