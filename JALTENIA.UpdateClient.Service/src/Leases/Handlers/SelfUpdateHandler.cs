/*
 * Runs a self-update lease. It clears and recreates a SelfUpdate folder under the data directory,
 * streams the package from DownloadUrl into package.zip and extracts it to a files subfolder. Each
 * extracted file is then moved onto the same relative path in the application folder, with any
 * file already there first renamed to carry an .old suffix. Once the files are moved it asks the
 * host to stop, and the lease result carries no data.
 */
using System.IO.Compression;
using JALTENIA.UpdateClient.Service.Http;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Replaces the client's own files with those of a downloaded package, then stops the application
/// so its service manager starts the new version.
/// </summary>
internal class SelfUpdateHandler : LeaseHandler<SelfUpdateRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;
    private readonly IJalteniaHttpMessageHandler _httpMessageHandler;
    private readonly IHostApplicationLifetime _applicationLifetime;

    public SelfUpdateHandler(ILeaseLoggerFactory leaseLoggerFactory, IJalteniaHttpMessageHandler httpMessageHandler, IHostApplicationLifetime applicationLifetime)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
        _httpMessageHandler = httpMessageHandler;
        _applicationLifetime = applicationLifetime;
    }

    protected override async Task<LeaseResult> ExecuteAsync(string leaseId, SelfUpdateRequest message, CancellationToken cancellationToken)
    {
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        var logger = leaseLoggerFactory.CreateLogger<SelfUpdateHandler>();

        try
        {
            logger.LogInformation("Starting self-update lease {LeaseId} to version {Version} from {DownloadUrl}", leaseId, message.Version, message.DownloadUrl);

            var updateDirectory = DirectoryReference.Combine(ClientApp.DataDir, "SelfUpdate");
            // Clearing the folder first matters because ZipFile.ExtractToDirectory without
            // overwrite throws when a target file already exists.
            if (DirectoryReference.Exists(updateDirectory))
            {
                DirectoryReference.Delete(updateDirectory, true);
            }

            var filesDirectory = DirectoryReference.Combine(updateDirectory, "files");
            DirectoryReference.CreateDirectory(filesDirectory);
            var packageFile = FileReference.Combine(updateDirectory, "package.zip");

            // The shared handler is passed with disposeHandler false, so disposing this client
            // leaves the handler usable by other clients.
            using (var client = new HttpClient(_httpMessageHandler.Instance, false))
            using (var response = await client.GetAsync(message.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // The file stream closes at the end of this block, before extraction opens the
                // zip.
                await using var packageStream = FileReference.Open(packageFile, FileMode.Create, FileAccess.Write);
                await response.Content.CopyToAsync(packageStream, cancellationToken);
            }

            logger.LogInformation("Package downloaded to {PackageFile}, extracting", packageFile);
            ZipFile.ExtractToDirectory(packageFile.FullName, filesDirectory.FullName);

            foreach (var file in DirectoryReference.EnumerateFiles(filesDirectory, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps the folder layout; for example, files/bin/x.dll goes to
                // AppDir/bin/x.dll.
                var target = FileReference.Combine(ClientApp.AppDir, Path.GetRelativePath(filesDirectory.FullName, file.FullName));
                DirectoryReference.CreateDirectory(target.Directory);

                // A running executable cannot be overwritten on Windows but can be renamed.
                if (FileReference.Exists(target))
                {
                    // overwrite: true replaces a .old file left by an earlier update instead of
                    // throwing.
                    FileReference.Move(target, new FileReference(target.FullName + ".old"), overwrite: true);
                }

                // The target name is free after the rename. An exception here leaves the files
                // moved so far already replaced and goes to the catch.
                FileReference.Move(file, target);
                logger.LogInformation("Replaced {File}", target);
            }

            logger.LogInformation("Self-update to version {Version} in place, stopping the application", message.Version);
            // StopApplication only signals shutdown and returns, so the result below is still
            // returned.
            _applicationLifetime.StopApplication();

            return new LeaseResult(new SelfUpdateResponse());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Uncaught exception");
            throw;
        }
    }
}
