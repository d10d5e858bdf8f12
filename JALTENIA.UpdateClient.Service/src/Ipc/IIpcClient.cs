using JALTENIA.UpdateClient.Service.Leases;

namespace JALTENIA.UpdateClient.Service.Ipc;

public interface IIpcClient
{
  /// <summary>
  /// Sends the whole lease list at once. The Create, Update and Removed calls each send a single
  /// change, and a removal needs only the id.
  /// </summary>
  public Task LeaseSnapshot(List<LeaseStatus> snapshot);
  public Task LeaseCreate(LeaseStatus lease);
  public Task LeaseUpdate(LeaseStatus lease);
  public Task LeaseRemoved(string leaseId);
  /// <summary>
  /// Carries no data, so receivers have to reload the installed list themselves.
  /// </summary>
  public Task RefreshInstalledSoftware();
  public Task Notification(string title, string message, NotificationIcon icon);

  /// <summary>
  /// Ask any listeners additional input from the user. This will ensure we have compatible services on client-side that
  /// can ask for user visible input.
  /// </summary>
  /// <param name="correlationId">correlation id to sync responses across machines</param>
  /// <param name="title">Dialog title</param>
  /// <param name="message">Prompt message</param>
  /// <param name="timeoutMilliseconds">Prompt timeout - after that time has elapsed the default response will be used.</param>
  /// <param name="defaultResponse">The default response that will be returned if no response came after the timeout ran out.</param>
  public Task Prompt(string correlationId, string title, string message, int timeoutMilliseconds, bool defaultResponse);
  
  /// <summary>
  /// Called from the UpdateClient to close an open prompt in any UI that was already showing the user some question. 
  /// </summary>
  /// <param name="correlationId">The ID that was used in the initial client prompt</param>
  public Task HidePrompt(string correlationId);
}

public enum NotificationIcon
{
  /// <summary>
  /// None is the zero value and therefore the default icon.
  /// </summary>
  None,
  Error,
  Question,
  Warning,
  Information
}
