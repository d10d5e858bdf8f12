/*
 * Serves the path that exception-handling middleware re-executes after a request fails. It turns
 * the caught exception into a LogEvent that is returned as the response body with a matching
 * status code.
 */
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace JALTENIA.UpdateClient.Service
{
    [ApiController]
    [Route("[controller]")]
    public class ExceptionController : JalteniaControllerBase
    {
        [Route("/api/v1/exception")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public ActionResult Exception()
        {
            // Using exception handler middleware instead of MVC exception filter so that model binding
            // and filter exceptions are included in the handler that calls this controller.
            IExceptionHandlerPathFeature? exceptionHandlerPathFeature = HttpContext.Features.Get<IExceptionHandlerPathFeature>();
            // Stays 500 unless the error is a StructuredHttpException.
            int statusCode = StatusCodes.Status500InternalServerError;
            
            LogEvent? logEvent;
            // This can happen if the route is requested directly instead of through the
            // middleware; the response is still 500.
            if (exceptionHandlerPathFeature == null)
                logEvent = LogEvent.Create(LogLevel.Error, "Exception handler path feature is missing.");
            else if(exceptionHandlerPathFeature.Error == null)
                logEvent = LogEvent.Create(LogLevel.Information, "No error code.");
            else if(exceptionHandlerPathFeature.Error is StructuredHttpException structured)
            {
                logEvent = structured.ToLogEvent();
                statusCode = structured.StatusCode;
            }
            else if (exceptionHandlerPathFeature.Error is StructuredException structuredException)
                logEvent = structuredException.ToLogEvent();
            else
                logEvent = LogEvent.Create(LogLevel.Error, default(EventId), exceptionHandlerPathFeature.Error, "Unhandled exception: {Message}", exceptionHandlerPathFeature.Error.Message);

            // The event is only serialized into the response here; nothing is written to the
            // logger.
            ObjectResult result = new ObjectResult(logEvent);
            result.StatusCode = statusCode;
            return result;
        }
    }
}
