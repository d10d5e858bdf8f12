namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Represents the result of an update operation.
/// </summary>
public class UpdateResult
{
    /// <summary>
    /// Gets or sets the unique identifier for the installation.
    /// </summary>
    public int InstallationId { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier for the process.
    /// </summary>
    public int ProcessId { get; set; }
}
