/*
 * Lease request naming the installation whose folder should be opened.
 */
namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

public class OpenInstallationFolderRequest
{
    public int InstallationId { get; set; }
}
