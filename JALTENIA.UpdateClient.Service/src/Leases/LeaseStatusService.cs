/*
 * Keeps progress records per lease id in a concurrent dictionary and broadcasts each creation,
 * progress change and removal to all connected SignalR clients.
 */
using System.Collections.Concurrent;
using JALTENIA.UpdateClient.Service.Ipc;
using Microsoft.AspNetCore.SignalR;

namespace JALTENIA.UpdateClient.Service.Leases;

internal class LeaseStatusService : ILeaseStatusService
{
    private readonly ConcurrentDictionary<string, LeaseStatus> _leases;
    private readonly IHubContext<IpcHub, IIpcClient> _hubContext;

    public LeaseStatusService(IHubContext<IpcHub, IIpcClient> hubContext)
    {
        _leases = new ConcurrentDictionary<string, LeaseStatus>();
        _hubContext = hubContext;
    }

    public void AddLease(string leaseId)
    {
        // An existing id is overwritten, resetting progress to zero and announcing LeaseCreate
        // again.
        _leases[leaseId] = new LeaseStatus(leaseId, 0, 0, string.Empty);
        _hubContext.Clients.All.LeaseCreate(_leases[leaseId]);
    }

    public void RemoveLease(string leaseId)
    {
        // Only an actual removal notifies, so a repeated call sends nothing.
        if (_leases.TryRemove(leaseId, out _))
        {
            _hubContext.Clients.All.LeaseRemoved(leaseId);
        }
    }

    public void UpdateProgress(string leaseId, int progress, int progressMax, string progressDetail)
    {
        if (!_leases.TryGetValue(leaseId, out var status))
        {
            // Updates for unknown ids are dropped silently.
            return;
        }

        // Written only over the status read above, so a lease removed meanwhile stays removed.
        var updated = status with { Progress = progress, ProgressMax = progressMax, ProgressDetail = progressDetail };
        // If another update replaced the status meanwhile, this one is discarded without
        // notifying.
        if (_leases.TryUpdate(leaseId, updated, status))
        {
            _hubContext.Clients.All.LeaseUpdate(updated);
        }
    }

    public List<LeaseStatus> GetSnapshot()
    {
        return _leases.Values.ToList();
    }
}
