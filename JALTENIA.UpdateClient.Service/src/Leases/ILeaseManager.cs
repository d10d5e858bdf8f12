namespace JALTENIA.UpdateClient.Service.Leases;

/// <summary>
/// Holds the leases added here. NumLeasesCompleted is a separate count of the finished ones.
/// </summary>
public interface ILeaseManager
{
  /// <summary>
  /// Get the number of finished leases.
  /// </summary>
  public int NumLeasesCompleted { get; }

  public void AddLease(Lease lease);
  public IEnumerable<Lease> GetLeases();
}
