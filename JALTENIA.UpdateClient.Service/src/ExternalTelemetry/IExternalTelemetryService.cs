namespace JALTENIA.UpdateClient.Service.ExternalTelemetry;

/// <summary>
/// Event IDs the administrators can send via console client (e.g. JALTENIAUpdateClient.exe telemetry --event PassportUsage -product Passport --user1 WasSuccessful.)
/// </summary>
public enum ExternalTelemetryEventId
{
  /// <summary>
  /// Unknown is the zero value, so an unset event id reads as Unknown.
  /// </summary>
  Unknown,
  PassportUsage,
  PassportUsageExtended
}

public interface IExternalTelemetryService
{
  /// <summary>
  /// Sends anonymous event data to the telemetry server.
  /// </summary>
  /// <param name="data">Event data to send</param>
  public Task LogEventAsync(ExternalTelemetryEvent data);
}
