/*
 * An MVC output formatter for application/octet-stream that copies a result into the response body
 * untouched: byte arrays as they are, strings as UTF-8, streams by copying. CanWriteType limits it
 * to those three kinds, so other result types go to other formatters.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Writes a result as it is (bytes, a stream or text) for the "raw" format, application/octet-stream.
/// </summary>
internal class RawOutputFormatter : OutputFormatter
{
    private readonly ILogger _logger;

    public RawOutputFormatter(ILogger logger)
    {
        _logger = logger;
        SupportedMediaTypes.Add("application/octet-stream");
    }

    protected override bool CanWriteType(Type? type)
    {
        // IsAssignableFrom lets any Stream subclass, such as a FileStream, qualify; a null type
        // matches none of the three checks.
        return type == typeof(byte[]) || type == typeof(string) || typeof(Stream).IsAssignableFrom(type);
    }

    public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context)
    {
        var body = context.HttpContext.Response.Body;
        switch (context.Object)
        {
            case byte[] bytes:
                await body.WriteAsync(bytes);
                break;
            case string text:
                await body.WriteAsync(Encoding.UTF8.GetBytes(text));
                break;
            case Stream stream:
                // Copying starts at the stream's current position, and the stream is not disposed
                // here.
                await stream.CopyToAsync(body);
                break;
            default:
                _logger.LogWarning("Cannot write {Type} as raw output", context.ObjectType);
                break;
        }
    }
}
