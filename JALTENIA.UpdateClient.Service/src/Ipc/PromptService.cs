/*
 * Asks the connected IPC clients a yes/no question and waits for an answer. PromptConfirmation
 * stores a pending completion source under a new id, sends the prompt to every client and awaits
 * it. The hub's PromptResponse calls HandleResponseAsync, which completes the matching source.
 * Entries are removed once the prompt ends, so answers that arrive later are ignored. With no
 * client connected, the default answer comes back at once.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace JALTENIA.UpdateClient.Service.Ipc;

internal class PromptService : IPromptService
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _prompts;
    private readonly IHubContext<IpcHub, IIpcClient> _hubContext;

    /// <summary>
    /// Initializes a new instance of the <see cref="PromptService"/> class.
    /// </summary>
    /// <param name="hubContext">The hub context.</param>
    public PromptService(IHubContext<IpcHub, IIpcClient> hubContext)
    {
        this._prompts = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();
        this._hubContext = hubContext;
    }

    /// <inheritdoc />
    public async Task<bool> PromptConfirmation(string title, string message, bool defaultResult, int timeoutMilliseconds)
    {
        if (!IpcHub.HasActiveConnections())
        {
            return defaultResult;
        }
        
        var promptId = Guid.NewGuid().ToString();
        var tcs = new TaskCompletionSource<bool>();
        
        if (!this._prompts.TryAdd(promptId, tcs))
        {
            throw new InvalidOperationException($"Prompt with ID {promptId} already exists.");
        }

        try
        {
            await this._hubContext.Clients.All.Prompt(promptId, title, message, timeoutMilliseconds, defaultResult);
            
            // A timeout of zero means wait with no limit until some client answers.
            if (timeoutMilliseconds == 0)
            {
                var result = await tcs.Task;
                await this._hubContext.Clients.All.HidePrompt(promptId);
                
                return result;
            }
            
            var timeoutTask = Task.Delay(timeoutMilliseconds);
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            // Hide goes out whether a client answered or the delay won, so every client drops the
            // prompt.
            await this._hubContext.Clients.All.HidePrompt(promptId);
            
            if (completedTask == tcs.Task)
            {
                return await tcs.Task;
            }
            
            return defaultResult; // timeout occurred
        }
        finally
        {
            // Removing in finally also clears the entry when the broadcast throws.
            this._prompts.TryRemove(promptId, out _);
        }
    }
    
    /// <inheritdoc />
    public Task HandleResponseAsync(string promptId, bool result)
    {
        // Unknown or already removed ids are ignored, and when several clients reply, only the
        // first answer sets the result.
        if (this._prompts.TryGetValue(promptId, out var tcs) && !tcs.Task.IsCompleted)
        {
            tcs.TrySetResult(result);
        }
        
        return Task.CompletedTask;
    }
}
