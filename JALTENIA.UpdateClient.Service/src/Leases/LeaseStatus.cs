/*
 * Immutable record giving a lease's identifier, progress counters and detail text, compared by
 * value.
 */
namespace JALTENIA.UpdateClient.Service.Leases;

public record LeaseStatus(string LeaseId, int Progress, int ProgressMax, string ProgressDetail);
