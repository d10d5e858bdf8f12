/*
 * Opens an installation's folder in the platform file browser when a lease asks for it. A logger
 * scoped to the lease id records each step. The installation is looked up in the persistency
 * database by id, and a missing record ends the lease as failed. Otherwise explorer.exe from the
 * Windows folder, or xdg-open on other systems, is launched with the installation's full path, and
 * the new process id is returned in the result. Any exception is logged and rethrown.
 */
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.Extensions.Logging;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

internal class OpenInstallationFolderHandler : LeaseHandler<OpenInstallationFolderRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly PersistencyDbProvider _persistencyDbProvider;

    public OpenInstallationFolderHandler(ILeaseLoggerFactory leaseLoggerFactory,
        PersistencyDbProvider persistencyDbProvider)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _persistencyDbProvider = persistencyDbProvider;
    }

    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, OpenInstallationFolderRequest message,
        CancellationToken cancellationToken)
    {
        // The factory is disposed when the method exits, on both the return and the rethrow paths.
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        var leaseLogger = leaseLoggerFactory.CreateLogger<OpenInstallationFolderHandler>();

        try
        {
            leaseLogger.LogInformation("Attempting to open installation folder for Installation ID {Id}",
                message.InstallationId);

            // Declared inside the try block, so the database handle is disposed before the catch
            // block logs.
            using var db = await _persistencyDbProvider.GetAsync(cancellationToken);

            var installation = await db.GetInstallationAsync(message.InstallationId);
            if (installation == null)
            {
                leaseLogger.LogWarning("Installation ID {Id} not found", message.InstallationId);
                // An unknown id is reported as a failed lease, not an exception.
                return LeaseResult.Failed;
            }

            // Runs explorer.exe with the folder path as its argument; elsewhere the freedesktop opener xdg-open
            var explorerExePath = OperatingSystem.IsWindows()
                ? FileReference.Combine(DirectoryReference.GetSpecialFolder(Environment.SpecialFolder.Windows),
                    "explorer.exe").FullName
                : "xdg-open";

            var installationPath = new DirectoryReference(installation.InstallationPath);
            leaseLogger.LogInformation("Launching {File} with arguments {Arguments}", explorerExePath,
                installationPath.FullName);
            
            // The full installation path is passed in both string parameters after the executable;
            // a false return ends the lease as failed.
            if (!ProcessHelper.LaunchProcess(
                    leaseLogger,
                    explorerExePath,
                    installationPath.FullName,
                    installationPath.FullName,
                    out var processId
                ))
            {
                leaseLogger.LogWarning("Failed to launch the process Installation ID {Id}",
                    message.InstallationId);
                return LeaseResult.Failed;
            }

            return new LeaseResult(new OpenInstallationFolderResult
            {
                ProcessId = processId
            });
        }
        catch (Exception e)
        {
            leaseLogger.LogError(e, "Uncaught exception");

            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }
}
