/*
 * Creates an ILoggerFactory for a single lease, chosen by its lease id.
 */
using Microsoft.Extensions.Logging;

namespace JALTENIA.UpdateClient.Service.Leases;

public interface ILeaseLoggerFactory
{
  ILoggerFactory CreateLoggerFactory(string leaseId);
}
