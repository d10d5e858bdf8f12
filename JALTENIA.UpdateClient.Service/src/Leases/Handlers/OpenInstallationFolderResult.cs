/*
 * Lease result carrying the id of the launched file-browser process.
 */
namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

public class OpenInstallationFolderResult
{
    public long ProcessId { get; set; }
}
