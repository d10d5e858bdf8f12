namespace JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;

/// <summary>
/// TORVORIO Update Service telemetry Event to report
/// </summary>
public enum DeviceTelemetryEvent
{
  /// <summary>
  /// Install new software from TORVORIO Update Service
  /// </summary>
  Install = 0,

  /// <summary>
  /// Check for software update from TORVORIO Update Service
  /// </summary>
  UpdateCheck = 1,

  /// <summary>
  /// Send driver log file to TORVORIO Update Service
  /// </summary>
  External = 2
};
