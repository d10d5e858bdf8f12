/*
 * Runs queued leases in the background, one handler task per lease, and tracks them until they
 * finish. AddLease only queues a lease. A repeating tick, registered with the clock, starts each
 * queued lease whose state is Pending and whose id is not already running. It also drops finished
 * leases from the active list and counts them. Each lease task picks a handler by the payload's
 * runtime type and, when done, writes outcome, output and state under the same lock that guards
 * both lists. StopAsync stops the tick first, then cancels and awaits the running tasks.
 */
using Klukule.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Service.Leases;

/// <summary>
/// Pairs an active lease with its handler task and the token source that cancels it; TickAsync sets
/// Task before the info is added to the active list.
/// </summary>
internal class LeaseInfo
{
    public Lease Lease { get; set; }
    public Task? Task { get; set; }
    public CancellationTokenSource CancellationTokenSource { get; }

    public LeaseInfo(Lease lease)
    {
        Lease = lease;
        CancellationTokenSource = new CancellationTokenSource();
    }
}

internal class LeaseManager : ILeaseManager, IHostedService, IAsyncDisposable
{
    private readonly IClock _clock;
    private readonly ITicker _ticker;
    private readonly ILogger _logger;
    private readonly IOptionsMonitor<ClientSettings> _options;
    private readonly Dictionary<Type, LeaseHandler> _typeToLeaseHandler;

    /// <summary>
    /// Both lists are read and written only under _lockObject.
    /// </summary>
    private readonly List<PendingLease> _pendingLeases = [];
    private readonly List<LeaseInfo> _activeLeases = [];

    /// <summary>
    /// Counts leases removed as Completed or Cancelled alike.
    /// </summary>
    public int NumLeasesCompleted { get; private set; } = 0;

    private static TimeSpan SessionStateUpdateInterval { get; } = TimeSpan.FromSeconds(1);

    private readonly object _lockObject = new();

    public LeaseManager(
        IOptionsMonitor<ClientSettings> options,
        IClock clock,
        ILogger<LeaseManager> logger,
        IEnumerable<LeaseHandler> leaseHandlers)
    {
        _options = options;
        _clock = clock;
        _logger = logger;
        // ToDictionary throws if two handlers report the same LeaseType.
        _typeToLeaseHandler = leaseHandlers.ToDictionary(x => x.LeaseType);
        // TickAsync returns SessionStateUpdateInterval each time, which it hands back to the
        // ticker.
        _ticker = clock.AddTicker<LeaseManager>(TimeSpan.Zero, TickAsync, logger);
    }

    public void AddLease(Lease lease)
    {
        lock (_lockObject)
        {
            // Nothing starts here; the lease waits for the next tick.
            _pendingLeases.Add(new PendingLease(lease));
        }
    }

    public IEnumerable<Lease> GetLeases()
    {
        lock (_lockObject)
        {
            // The copy is built inside the lock, so callers iterate a snapshot: pending leases
            // first, then active ones.
            return _pendingLeases.Select(x => x.Lease).Concat(_activeLeases.Select(x => x.Lease)).ToList();
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return _ticker.StartAsync();
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The ticker is stopped first so no new lease can start while the active ones are
        // cancelled.
        await _ticker.StopAsync();
        // Active leases are cancelled and waited for, so no handler runs past the shutdown.
        LeaseInfo[] active;
        lock (_lockObject)
        {
            active = _activeLeases.ToArray();
        }
        foreach (var info in active)
            info.CancellationTokenSource.Cancel();
        // The host's token bounds this wait; if it fires, the wait ends with
        // OperationCanceledException while handlers may still be running.
        await Task.WhenAll(active.Select(x => x.Task!)).WaitAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        await _ticker.DisposeAsync();
    }

    private ValueTask<TimeSpan?> TickAsync(CancellationToken cancellationToken)
    {
        List<PendingLease> toRemove;

        lock (_lockObject)
        {
            toRemove = new List<PendingLease>();
            foreach (var entry in _pendingLeases)
            {
                // A lease whose id is already active stays queued and is checked again on later
                // ticks; so does a queued lease not in Pending state.
                if (entry.Lease.State == LeaseState.Pending && _activeLeases.All(x => x.Lease.Id != entry.Lease.Id))
                {
                    entry.Lease.State = LeaseState.Active;
                    _logger.LogInformation("Adding lease {LeaseId}", entry.Lease.Id);

                    var info = new LeaseInfo(entry.Lease);
                    // CancellationToken.None makes the task always start, so HandleLeaseAsync
                    // always reaches its final state write; its lock waits until this tick
                    // releases the lock.
                    info.Task = Task.Run(() => HandleLeaseAsync(info), CancellationToken.None);

                    _activeLeases.Add(info);
                    toRemove.Add(entry);
                }
            }

            // Entries are removed after the loop because the list cannot change while it is
            // enumerated.
            _pendingLeases.RemoveAll(x => toRemove.Contains(x));
            // A lease finished by its task leaves the active list on the next tick, and the count
            // grows by the number removed.
            var numRemoved = _activeLeases.RemoveAll(x => x.Lease.State is LeaseState.Completed or LeaseState.Cancelled);
            NumLeasesCompleted += numRemoved;
        }

        return ValueTask.FromResult<TimeSpan?>(SessionStateUpdateInterval);
    }

    private async Task HandleLeaseAsync(LeaseInfo leaseInfo)
    {
        _logger.LogInformation("Handling lease {LeaseId}", leaseInfo.Lease.Id);

        // Stays Failed if the payload call throws.
        var result = LeaseResult.Failed;

        try
        {
            result = await HandleLeasePayloadAsync(leaseInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception while executing lease {LeaseId}", leaseInfo.Lease.Id);
        }

        lock (_lockObject)
        {
            // Cancellation from StopAsync overrides whatever the handler returned.
            if (leaseInfo.CancellationTokenSource.IsCancellationRequested)
            {
                leaseInfo.Lease.Outcome = LeaseOutcome.Failed;
                leaseInfo.Lease.Output = null;
                leaseInfo.Lease.State = LeaseState.Cancelled;
            }
            else
            {
                // A handler returning Cancelled ends the lease as Cancelled with outcome
                // Cancelled, unlike the branch above. The state is set last: it releases those
                // waiting for the lease, who then read the outcome and output.
                leaseInfo.Lease.Outcome = result.Outcome;
                leaseInfo.Lease.Output = result.Output;

                leaseInfo.Lease.State = result.Outcome == LeaseOutcome.Cancelled
                    ? LeaseState.Cancelled
                    : LeaseState.Completed;
            }
        }

        _logger.LogInformation("Transitioning lease {LeaseId} to {State}, outcome={Outcome}",
            leaseInfo.Lease.Id, leaseInfo.Lease.State, leaseInfo.Lease.Outcome);
    }

    private async Task<LeaseResult> HandleLeasePayloadAsync(LeaseInfo leaseInfo)
    {
        var payload = leaseInfo.Lease.Payload;

        // The lookup matches the exact runtime type only; a subtype of a handler's LeaseType finds
        // no handler.
        if (_typeToLeaseHandler.TryGetValue(payload.GetType(), out var handler))
        {
            _logger.LogInformation("Using lease handler {HandlerType} for {LeaseId}",
                handler.GetType(), leaseInfo.Lease.Id);

            return await handler.ExecuteAsync(leaseInfo.Lease.Id, payload, leaseInfo.CancellationTokenSource.Token);
        }

        _logger.LogError("Invalid lease payload type ({PayloadType})", payload.GetType());
        return LeaseResult.Failed;
    }
}
