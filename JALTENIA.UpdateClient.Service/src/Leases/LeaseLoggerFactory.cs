using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Leases;

/// <summary>
/// Each lease logs to DataDir/Leases/&lt;leaseId&gt;.log as well as to the service's log. The folder is made at start, so
/// the logs listing shows it before the first lease.
/// </summary>
internal class LeaseLoggerFactory : ILeaseLoggerFactory, IHostedService
{
    public static DirectoryReference LeasesDir => DirectoryReference.Combine(ClientApp.DataDir, "Leases");

    public ILoggerFactory CreateLoggerFactory(string leaseId)
    {
        return JalteniaLogging.CreateFileLoggerFactory(FileReference.Combine(LeasesDir, leaseId + ".log"));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        DirectoryReference.CreateDirectory(LeasesDir);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
