namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Request message for repairing one recorded installation.
/// </summary>
public class RepairRequest
{
    public int InstallationId { get; set; }
    
    /// <summary>
    /// Wait for process id (0 for don't wait)
    /// </summary>
    public int WaitProcessId { get; set; }
    
    public bool StartAfterUpdate { get; set; }
    public string? StartExecutable { get; set; }
    public string? StartArguments { get; set; }
}
