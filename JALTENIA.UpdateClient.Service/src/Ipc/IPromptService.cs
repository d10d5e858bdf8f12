/*
 * Asks the user a yes/no question and uses defaultResult when the timeout runs out (60000 ms, or
 * 60 seconds, by default); HandleResponseAsync delivers the answer for a prompt id.
 */
namespace JALTENIA.UpdateClient.Service.Ipc;

public interface IPromptService
{
  Task<bool> PromptConfirmation(string title, string message, bool defaultResult, int timeoutMilliseconds = 60000);
  Task HandleResponseAsync(string promptId, bool result);
}
