/*
 * Tracks leases by id: add, remove, update progress as a value against a maximum with detail text,
 * and take a snapshot list.
 */
namespace JALTENIA.UpdateClient.Service.Leases;

public interface ILeaseStatusService
{
  void AddLease(string leaseId);
  List<LeaseStatus> GetSnapshot();
  void RemoveLease(string leaseId);
  void UpdateProgress(string leaseId, int progress, int progressMax, string progressDetail);
}
