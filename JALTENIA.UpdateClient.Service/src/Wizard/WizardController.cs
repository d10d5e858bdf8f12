/*
 * Exposes a POST endpoint that hands a JSON body array of wizard entries to the injected generator
 * service and returns its result.
 */
using JALTENIA.UpdateClient.Service.Utilities;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.UpdateClient.Service.Wizard;

[ApiController]
public class WizardController(IWizardGeneratorService generatorService) : JalteniaControllerBase
{
    [HttpPost("/api/v1/wizard")]
    [ProducesResponseType(typeof(GenerateWizardResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> GenerateWizardDataAsync([FromBody] GenerateWizardEntry[] entries)
    {
        // The entries are passed on as received, with no checks in this controller.
        var response = await generatorService.GenerateWizardAsync(entries);
        return Ok(response);
    }
}
