using System.Text.Json;
using JALTENIA.UpdateClient.Service.Http;
using JALTENIA.UpdateClient.Service.Leases.Handlers;
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.UpdateClient.Service.Leases;

/// <summary>
/// Submits leases of each kind to the lease manager and lists the pending and active ones.
/// </summary>
[ApiController]
public class LeaseController : JalteniaControllerBase
{
    private static readonly Dictionary<string, Type> s_requestTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["install"] = typeof(InstallationRequest),
        ["launch"] = typeof(LaunchRequest),
        ["open-folder"] = typeof(OpenInstallationFolderRequest),
        ["update"] = typeof(UpdateRequest),
        ["repair"] = typeof(RepairRequest),
        ["uninstall"] = typeof(UninstallRequest),
        ["changelog"] = typeof(ChangelogRequest),
        ["check-updates"] = typeof(CheckUpdatesRequest),
        ["forget"] = typeof(ForgetRequest),
        ["adopt"] = typeof(AdoptRequest),
        ["echo"] = typeof(EchoRequest),
    };

    private readonly ILeaseManager _leaseManager;

    public LeaseController(ILeaseManager leaseManager)
    {
        _leaseManager = leaseManager;
    }

    [HttpGet("/api/v1/lease")]
    public IActionResult GetLeases()
    {
        return Ok(_leaseManager.GetLeases());
    }

    /// <summary>
    /// Without waiting, the answer is the new lease itself (with its id). Waiting, it is the handler's output, or a 500
    /// with a LogEvent when the lease did not succeed.
    /// </summary>
    [HttpPost("/api/v1/lease/{kind}")]
    public async Task<IActionResult> CreateLeaseAsync(string kind, [FromQuery] bool waitForCompletion, [FromBody] JsonElement request)
    {
        if (!s_requestTypes.TryGetValue(kind, out var requestType))
            throw new StructuredHttpException(StatusCodes.Status404NotFound, "Unknown lease kind {Kind}", kind);

        var lease = new Lease
        {
            Id = LeaseId.Generate(LeaseIdFlags.None).ToString(),
            Payload = request.Deserialize(requestType, JalteniaHttpRequest.JsonSerializerOptions)!,
        };
        _leaseManager.AddLease(lease);

        if (!waitForCompletion)
            return Ok(lease);

        await lease.WaitForCompletionAsync(HttpContext.RequestAborted);
        if (lease.Outcome != LeaseOutcome.Success)
            return StatusCode(StatusCodes.Status500InternalServerError, LogEvent.Create(LogLevel.Error, "Lease {LeaseId} ended {State} with outcome {Outcome}", lease.Id, lease.State, lease.Outcome));

        return Ok(lease.Output);
    }
}
