/*
 * Lease response type for self-update; it declares no members.
 */
namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

internal class SelfUpdateResponse
{
}
