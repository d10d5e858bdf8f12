/*
 * Starts the program of an already stored installation as one lease. It loads the installation row
 * by id, looks up its product, runs the product executable from the stored installation folder
 * with the product's launch arguments followed by the stored installation arguments, and returns
 * the new process id. A missing installation, a missing product or a failed start returns
 * LeaseResult.Failed with only a warning log; any other exception is logged to the lease log and
 * rethrown.
 */
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Utilities;

using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

internal class LaunchHandler : LeaseHandler<LaunchRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly IPersistencyDbProvider _persistencyDbProvider;

    public LaunchHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _persistencyDbProvider = persistencyDbProvider;
    }

    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, LaunchRequest message, CancellationToken cancellationToken)
    {
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        var leaseLogger = leaseLoggerFactory.CreateLogger<LaunchHandler>();

        try
        {
            leaseLogger.LogInformation("Attempting to launch Installation ID {Id}", message.InstallationId);

            using (var db = await _persistencyDbProvider.GetAsync(cancellationToken))
            {
                var installation = await db.GetInstallationAsync(message.InstallationId);

                // An unknown id ends the lease without an exception or an IPC notification.
                if (installation == null)
                {
                    leaseLogger.LogWarning("Installation ID {Id} not found", message.InstallationId);
                    return LeaseResult.Failed;
                }

                var product = await db.GetProductAsync(installation.ProductId);

                if (product == null)
                {
                    leaseLogger.LogWarning("Product ID {Id} not found", installation.ProductId);
                    return LeaseResult.Failed;
                }

                var productExecutable = FileReference.Combine(new DirectoryReference(installation.InstallationPath), product.ProductExecutable);
                // Same joining as at install time: product arguments, one space, then the
                // arguments saved with the installation, so empty saved arguments leave a trailing
                // space.
                var arguments = product.LaunchArguments + " " + installation.InstallationArguments;

                leaseLogger.LogInformation("Launching {File} with arguments {Arguments}", productExecutable.FullName, arguments);

                if (!ProcessHelper.LaunchProcess(leaseLogger, productExecutable.FullName, arguments, installation.InstallationPath, out int processId))
                {
                    leaseLogger.LogWarning("Failed to launch the process Installation ID {Id}", message.InstallationId);

                    return LeaseResult.Failed;
                }

                return new LeaseResult(new LaunchResult
                {
                    ProcessId = processId
                });
            }
        }
        catch (Exception ex)
        {
            leaseLogger.LogError(ex, "Uncaught exception");

            throw;
        }
    }
}

public class LaunchRequest
{
    public int InstallationId { get; set; }
}

public class LaunchResult
{
    /// <summary>
    /// LaunchProcess yields the id through an int out value, which is widened to long here.
    /// </summary>
    public long ProcessId { get; set; }
}
