/*
 * Exposes the client settings over HTTP. GET reads the current ClientSettings snapshot from
 * IOptionsMonitor and returns it as a flat dictionary. PUT changes one key in the client config
 * JSON file: it creates the file if it is missing, rejects an undefined value kind, converts the
 * value by its kind and then rewrites the whole file.
 */
using Klukule.IO;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

using System.Reflection;

using JALTENIA.UpdateClient.Service.Utilities;

namespace JALTENIA.UpdateClient.Service.ApplicationSettings;

public enum OptionsUpdateValueKind
{
  Undefined,
  String,
  Boolean,
  TimeSpan
}

public class OptionsUpdateRequest
{
  public OptionsUpdateValueKind Kind { get; set; }
  public string Key { get; set; } = string.Empty;
  public string Value { get; set; } = string.Empty;
}

[ApiController]
public class OptionsController : JalteniaControllerBase
{
  private readonly IOptionsMonitor<ClientSettings> section;

  public OptionsController(
    IOptionsMonitor<ClientSettings> section)
  {
    this.section = section;
  }

  [HttpGet("/api/v1/options")]
  public IActionResult GetOptions()
  {
    ClientSettings settings = this.section.CurrentValue;
    // Every public property of the snapshot is reflected, so a new ClientSettings property shows
    // up here with no change to this code; for example, a property BackendServerUrl becomes the
    // key "UpdateClient:BackendServerUrl".
    Dictionary<string, Object> data = settings.GetType().GetProperties().ToDictionary(
      p => "UpdateClient:" + p.Name,
      p => p.GetValue(settings));

    return this.Ok(data);
  }

  [HttpPut("/api/v1/options")]
  public async Task<IActionResult> UpdateOptionsAsync([FromBody] OptionsUpdateRequest request)
  {
    // If the file doesn't exist due to the configuration being only held
    // in memory create an empty "{}" JSON file instead (JSON node below)
    if (!FileReference.Exists(ClientApp.ClientConfigFile))
    {
      await FileReference.WriteAllTextAsync(ClientApp.ClientConfigFile, "{}");
    }
    
    // This check runs after the file is created, so even a rejected request leaves an empty "{}"
    // file on disk.
    if(request.Kind == OptionsUpdateValueKind.Undefined)
    {
      return this.BadRequest("Invalid value kind.");
    }

    JsonConfigFile configFile = await JsonConfigFile.ReadAsync(ClientApp.ClientConfigFile);
    try
    {
      // Booleans are stored as JSON booleans, while a TimeSpan is parsed by IntervalJsonConverter
      // and written back as its ToString text. An enum value outside the named cases keeps the
      // existing node. A parse error raises FormatException, which becomes a 400.
      configFile.Root[request.Key] = request.Kind switch {
        OptionsUpdateValueKind.String => request.Value,
        OptionsUpdateValueKind.Boolean => bool.Parse(request.Value),
        OptionsUpdateValueKind.TimeSpan => IntervalJsonConverter.Parse(request.Value).ToString(),
        _ => configFile.Root[request.Key]
      };
    }
    catch (FormatException e)
    {
      return this.BadRequest(e.Message);
    }

    await configFile.WriteAsync(ClientApp.ClientConfigFile);

    return this.Ok();
  }
}
