using Klukule.IO;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Base of the service's API controllers.
/// </summary>
public abstract class JalteniaControllerBase : ControllerBase
{
    /// <summary>
    /// 404 whose body is a <see cref="LogEvent"/> rendered from the message template and its arguments.
    /// </summary>
    [NonAction]
    public NotFoundObjectResult NotFound(string format, params object[] args)
    {
        return NotFound(LogEvent.Create(LogLevel.Warning, format, args));
    }
}
