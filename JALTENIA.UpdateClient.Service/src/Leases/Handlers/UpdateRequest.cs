namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Represents a request to update a resource.
/// </summary>
public class UpdateRequest
{
    /// <summary>
    /// Gets or sets the unique identifier for the installation.
    /// </summary>
    public int InstallationId { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier for the version.
    /// </summary>
    public int VersionId { get; set; }
    
    /// <summary>
    /// Gets or sets the unique identifier for the process to wait.
    /// </summary>
    public int WaitProcessId { get; set; }
    
    /// <summary>
    /// Gets or sets a value indicating whether to start after the update.
    /// </summary>
    public bool StartAfterUpdate { get; set; }
    
    /// <summary>
    /// Gets or sets the executable to start after the update.
    /// </summary>
    public string? StartExecutable { get; set; }
    
    /// <summary>
    /// Gets or sets the arguments to start the executable with.
    /// </summary>
    public string? StartArguments { get; set; }
    
    /// <summary>
    /// Gets or sets a value indicating whether the update is interactive.
    /// </summary>
    public bool IsInteractive { get; set; }
}
