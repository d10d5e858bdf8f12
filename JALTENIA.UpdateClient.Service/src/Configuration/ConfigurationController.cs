/*
 * Serves global key/value settings over HTTP under /api/v1/configuration. Each request is handed
 * to IConfigurationService together with the request-aborted token. GET returns all settings as a
 * dictionary or one value by key; PUT stores a value and DELETE removes one. A missing key on GET
 * or DELETE is answered with 404.
 */
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.UpdateClient.Service.Configuration;

[ApiController]
public class ConfigurationController: Utilities.JalteniaControllerBase
{
    private IConfigurationService _Service;
    
    public ConfigurationController(IConfigurationService configurationService)
    {
        _Service = configurationService;
    }

    [HttpGet]
    [Route("/api/v1/configuration")]
    [ProducesResponseType(typeof(Dictionary<string, string>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetConfigurationAsync()
    {
        var configuration = await _Service.GetGlobalConfigurationAsync(HttpContext.RequestAborted);
        return Ok(configuration);
    }

    [HttpGet]
    [Route("/api/v1/configuration/{key}")]
    [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetConfigurationAsync(string key)
    {
        var value = await _Service.GetGlobalConfigurationAsync(key, HttpContext.RequestAborted);
        // A null value means no record has this key.
        if (value is null)
            return NotFound("Configuration value with key '{key}' not found.", key);

        return Ok(value);
    }

    [HttpPut]
    [Route("/api/v1/configuration")]
    public async Task<IActionResult> UpdateConfigurationAsync([FromQuery] string key, [FromQuery] string value)
    {
        await _Service.SetGlobalConfigurationAsync(key, value, HttpContext.RequestAborted);
        return Ok();
    }
    
    [HttpDelete]
    [Route("/api/v1/configuration")]
    public async Task<IActionResult> DeleteConfigurationAsync(
        [FromQuery] string key)
    {
        var deleted = await _Service.DeleteGlobalConfigurationAsync(key, HttpContext.RequestAborted);
        // false from the service means no stored record had this key.
        if (deleted)
            return Ok();

        return NotFound("Configuration value with key '{key}' not found.", key);
    }
}
