/*
 * The smallest lease handler: it logs the request's message under the lease's own logger and
 * returns it unchanged in an EchoResult. It completes synchronously, with no database or network
 * access.
 */
namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Answers a lease with the message it was sent; lets clients check that leases run.
/// </summary>
internal class EchoHandler : LeaseHandler<EchoRequest>
{
    private readonly ILeaseLoggerFactory _leaseLoggerFactory;

    public EchoHandler(ILeaseLoggerFactory leaseLoggerFactory)
    {
        _leaseLoggerFactory = leaseLoggerFactory;
    }

    protected override Task<LeaseResult> ExecuteAsync(string leaseId, EchoRequest message, CancellationToken cancellationToken)
    {
        using var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
        leaseLoggerFactory.CreateLogger<EchoHandler>().LogInformation("Echo lease {LeaseId} - {Message}", leaseId, message.Message);

        // Returns an already-completed task; nothing is awaited.
        return Task.FromResult(new LeaseResult(new EchoResult { Message = message.Message }));
    }
}

public class EchoRequest
{
    public string Message { get; set; } = "";
}

public class EchoResult
{
    public string Message { get; set; } = "";
}
