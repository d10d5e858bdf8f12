/*
 * Accepts telemetry events posted by other programs and passes them to IExternalTelemetryService.
 * The two typed routes bind a concrete event class and reuse the generic handler. The generic
 * route binds the abstract base, and System.Text.Json picks its concrete type from the
 * discriminator declared on ExternalTelemetryEvent. Every route answers 200 once the service
 * returns, whether or not forwarding worked.
 */
using System.Text.Json.Serialization;
using JALTENIA.UpdateClient.Service.Utilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace JALTENIA.UpdateClient.Service.ExternalTelemetry;

[ApiController]
public class ExternalTelemetryController: JalteniaControllerBase
{
    private IExternalTelemetryService _Service;
    
    public ExternalTelemetryController(IExternalTelemetryService externalTelemetryService)
    {
        _Service = externalTelemetryService;
    }
    
    [HttpPost]
    [Route("/api/v1/telemetry/external/passport-usage")]
    public Task<IActionResult> ReportPassportUsageAsync([FromBody] PassportUsageTelemetryEvent data)
        => ReportExternalTelemetryEventAsync(data);

    [HttpPost]
    [Route("/api/v1/telemetry/external/passport-usage-extended")]
    public Task<IActionResult> ReportPassportUsageExtendedAsync([FromBody] PassportUsageExtendedTelemetryEvent data)
        => ReportExternalTelemetryEventAsync(data);
    
    [HttpPost]
    [Route("/api/v1/telemetry/external")]
    public async Task<IActionResult> ReportExternalTelemetryEventAsync([FromBody] ExternalTelemetryEvent data)
    {
        await _Service.LogEventAsync(data);
        return Ok();
    }

}


/// <summary>
/// On the generic route the body must carry a "$type" property of "PassportUsage" or
/// "PassportUsageExtended"; the typed routes bind the concrete class directly and need none.
/// </summary>
[JsonDerivedType(typeof(PassportUsageTelemetryEvent), "PassportUsage")]
[JsonDerivedType(typeof(PassportUsageExtendedTelemetryEvent), "PassportUsageExtended")]
public abstract class ExternalTelemetryEvent
{
    /// <summary>
    /// Ignored by JSON, so the id always follows from the concrete class and cannot be set by the
    /// posted body.
    /// </summary>
    [JsonIgnore]
    public abstract ExternalTelemetryEventId EventId { get; }
}

public class PassportUsageTelemetryEvent : ExternalTelemetryEvent
{
    [JsonIgnore]
    public override ExternalTelemetryEventId EventId => ExternalTelemetryEventId.PassportUsage;
    public string Data { get; set; } = string.Empty;
}

/// <summary>
/// Carries no data of its own; only its type tells it apart.
/// </summary>
public class PassportUsageExtendedTelemetryEvent : ExternalTelemetryEvent
{
    [JsonIgnore]
    public override ExternalTelemetryEventId EventId => ExternalTelemetryEventId.PassportUsageExtended;
}
