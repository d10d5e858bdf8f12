/*
 * Wraps one Lease in a record, so equality follows that Lease's own Equals.
 */
namespace JALTENIA.UpdateClient.Service.Leases;

internal record PendingLease(Lease Lease)
{
}
