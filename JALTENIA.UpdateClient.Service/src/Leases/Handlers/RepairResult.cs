/*
 * Repair result pairing the installation id with a process id.
 */
namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

public class RepairResult
{
    public int InstallationId { get; set; }
    public int ProcessId { get; set; }
}
