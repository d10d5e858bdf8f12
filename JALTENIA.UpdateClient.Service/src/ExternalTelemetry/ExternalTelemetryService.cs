/*
 * Logs an external telemetry event and forwards it to the device telemetry service. The boolean it
 * gets back only chooses between an information and a warning log entry. A false result is neither
 * thrown nor returned, so callers such as the controller cannot see it.
 */
using JALTENIA.UpdateClient.Service.Services;
using Microsoft.Extensions.Logging;

namespace JALTENIA.UpdateClient.Service.ExternalTelemetry;

internal class ExternalTelemetryService : IExternalTelemetryService
{
    private ILogger<ExternalTelemetryService> _Logger;
    private IDeviceTelemetryService _TelemetryService;
    
    public ExternalTelemetryService(ILogger<ExternalTelemetryService> logger, IDeviceTelemetryService telemetryService)
    {
        _Logger = logger;
        _TelemetryService = telemetryService;
    }
    
    public async Task LogEventAsync(ExternalTelemetryEvent data)
    {
        _Logger.LogInformation("Sending external telemetry event {EventId} with data {@Data}", data.EventId, data);
        
        // The whole event object is handed on as is; its EventId is used here only for logging.
        var res = await _TelemetryService.ReportExternalTelemetryEventAsync(data);
        if (res)
        {
            _Logger.LogInformation("External telemetry event {EventId} reported successfully", data.EventId);
        }
        else
        {
            _Logger.LogWarning("Failed to report external telemetry event {EventId}", data.EventId);
        }
    }
}
