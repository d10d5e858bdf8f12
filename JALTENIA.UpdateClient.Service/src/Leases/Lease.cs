namespace JALTENIA.UpdateClient.Service.Leases;

/// <summary>
/// One unit of work for the lease manager. It starts Pending; WaitForCompletionAsync ends once the
/// manager moves it to Completed or Cancelled.
/// </summary>
public class Lease
{
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private LeaseState _state = LeaseState.Pending;

    public string Id { get; set; } = "";

    public LeaseState State
    {
        get => _state;
        set
        {
            _state = value;
            if (value is LeaseState.Completed or LeaseState.Cancelled)
                _completion.TrySetResult();
        }
    }

    public LeaseOutcome Outcome { get; set; }
    public object? Output { get; set; }
    public object Payload { get; set; } = null!;

    public Task WaitForCompletionAsync(CancellationToken cancellationToken = default) => _completion.Task.WaitAsync(cancellationToken);
}

/// <summary>
/// A lease whose payload and output are typed, so callers read the handler's result without casts.
/// </summary>
public class TypedLease<TRequest, TResult> : Lease where TRequest : notnull
{
    public new TRequest Payload
    {
        get => (TRequest)base.Payload;
        set => base.Payload = value;
    }

    public new TResult? Output => (TResult?)base.Output;
}
