/*
 * Serves the service's log files over HTTP in three ways: uploading every file under the service
 * log folder and the lease log folder to the update server, listing one folder of the virtual file
 * tree, and returning one file's content. The upload walks the two folders in order and stops at
 * the first file the server refuses, answering 502. Listing and reading both go through the
 * virtual file system service, and a null from it becomes a 404 whose body is a LogEvent.
 */
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Services;
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.UpdateClient.Service.Logs;

/// <summary>
/// The service's own logs (DataDir/Logs) and the lease logs (DataDir/Leases): upload to the update server, listing, content.
/// </summary>
[ApiController]
public class LogsController : JalteniaControllerBase
{
    private readonly IGusHttpClient _gusHttpClient;
    private readonly VirtualFileSystemService _fileSystem;

    public LogsController(IGusHttpClient gusHttpClient, VirtualFileSystemService fileSystem)
    {
        _gusHttpClient = gusHttpClient;
        _fileSystem = fileSystem;
    }

    [HttpGet("/api/v1/logs/upload")]
    public async Task<IActionResult> UploadLogsAsync()
    {
        // Computed once, so every file of one upload carries the same hardware id.
        var hwid = _gusHttpClient.GenerateHwid();
        var uploaded = 0;
        // The flag tells the upload call whether a file is a lease log; "Leases" is the folder
        // lease logs are written to.
        foreach (var (folder, isLease) in new[] { ("Logs", false), ("Leases", true) })
        {
            var directory = DirectoryReference.Combine(ClientApp.DataDir, folder);
            // A folder that does not exist adds no files and is not an error.
            if (!DirectoryReference.Exists(directory))
                continue;

            foreach (var file in DirectoryReference.EnumerateFiles(directory))
            {
                // Files sent before a refused one stay uploaded; the 502 names only the failing
                // file and the server address.
                if (!await _gusHttpClient.UploadLogFileAsync(file.FullName, Environment.MachineName, isLease, hwid, HttpContext.RequestAborted))
                    return StatusCode(StatusCodes.Status502BadGateway, LogEvent.Create(LogLevel.Error, "Nahrání logu {File} na server {Server} selhalo", file.GetFileName(), _gusHttpClient.BaseAddress));

                uploaded++;
            }
        }

        return Ok($"Logy byly nahrány na server ({uploaded} souborů)");
    }

    [HttpGet("/api/v1/logs/files")]
    [ProducesResponseType(typeof(List<VirtualFileSystemNode>), StatusCodes.Status200OK)]
    public IActionResult GetFiles([FromQuery] string? path)
    {
        // An absent path is passed as an empty string; a null result means the folder has no
        // mapping.
        var nodes = _fileSystem.EnumerateDirectory(path ?? "");
        return nodes == null ? NotFound("Folder {Path} not found", path ?? "") : Ok(nodes);
    }

    [HttpGet("/api/v1/logs/file")]
    public IActionResult GetFile([FromQuery] string path)
    {
        // A path with no physical mapping gives 404; a mapped one is streamed as text/plain.
        var physicalPath = _fileSystem.MapToPhysicalPath(path);
        return physicalPath == null ? NotFound("File {Path} not found", path) : PhysicalFile(physicalPath, "text/plain");
    }
}
