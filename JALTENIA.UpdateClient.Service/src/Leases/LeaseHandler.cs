namespace JALTENIA.UpdateClient.Service.Leases;

/// <summary>
/// Runs the leases whose payload is of <see cref="LeaseType"/>; the lease manager keys its handlers by that type.
/// </summary>
internal abstract class LeaseHandler
{
    public abstract Type LeaseType { get; }

    public abstract Task<LeaseResult> ExecuteAsync(string leaseId, object payload, CancellationToken cancellationToken);
}

internal abstract class LeaseHandler<T> : LeaseHandler where T : notnull
{
    public override Type LeaseType => typeof(T);

    public override Task<LeaseResult> ExecuteAsync(string leaseId, object payload, CancellationToken cancellationToken) =>
        ExecuteAsync(leaseId, (T)payload, cancellationToken);

    protected abstract Task<LeaseResult> ExecuteAsync(string leaseId, T message, CancellationToken cancellationToken);
}
