using JALTENIA.UpdateClient.Service.Leases;
using Microsoft.AspNetCore.SignalR;

namespace JALTENIA.UpdateClient.Service.Ipc;

/// <summary>
/// The hub for IPC communication.
/// </summary>
public class IpcHub : Hub<IIpcClient>
{
    private readonly ILeaseStatusService _leaseStatusService;
    private readonly IPromptService _promptService;
    
    /// <summary>
    /// Hub instances are created per call, so the connection set is static to be shared across
    /// them. HashSet is not thread-safe, hence the lock.
    /// </summary>
    private static readonly HashSet<string> s_connections = [];
    private static readonly object s_connectionsLock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="IpcHub"/> class.
    /// </summary>
    /// <param name="leaseStatusService">The lease status service.</param>
    /// <param name="promptService">The prompt service.</param>
    public IpcHub(ILeaseStatusService leaseStatusService, IPromptService promptService)
    {
        this._leaseStatusService = leaseStatusService;
        this._promptService = promptService;
    }

    /// <inheritdoc />
    public override async Task OnConnectedAsync()
    {
        lock (s_connectionsLock)
        {
            // The connection is registered before the snapshot is sent, so the client counts as
            // connected as soon as it joins.
            s_connections.Add(this.Context.ConnectionId);
        }
        
        // send the initial lease status snapshot
        await this.Clients.Caller.LeaseSnapshot(this._leaseStatusService.GetSnapshot());

        await base.OnConnectedAsync();
    }

    /// <inheritdoc />
    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (s_connectionsLock)
        {
            s_connections.Remove(this.Context.ConnectionId);
        }
        
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Responds to a prompt by handing the result to the prompt service awaiting it.
    /// </summary>
    /// <param name="promptId">The prompt identifier.</param>
    /// <param name="result">The user's response to the prompt.</param>
    public async Task PromptResponse(string promptId, bool result)
    {
        await this._promptService.HandleResponseAsync(promptId, result);
    }
    
    /// <summary>
    /// Determines whether there are currently active connections to the hub.
    /// </summary>
    public static bool HasActiveConnections()
    {
        // PromptService calls this to return the default answer instead of prompting when no
        // client could respond.
        lock (s_connectionsLock)
        {
            return s_connections.Count > 0;
        }
    }
}
