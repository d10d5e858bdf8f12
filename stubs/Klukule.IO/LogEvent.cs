// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Klukule.IO;

/// <summary>A structured log line: the message template, its rendered text and the values of its holes.</summary>
public sealed class LogEvent
{
    private static readonly JsonSerializerOptions s_readOptions = new() { PropertyNameCaseInsensitive = true };

    public DateTimeOffset Time { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LogLevel Level { get; set; }

    public int Id { get; set; }

    public string Message { get; set; } = "";

    public string Format { get; set; } = "";

    public Dictionary<string, string?> Properties { get; set; } = new();

    public string? Exception { get; set; }

    public static LogEvent Create(LogLevel level, string format, params object?[] args)
        => Create(level, default, null, format, args);

    /// <summary>
    /// Fills the holes of <paramref name="format"/> ("{Name}", "{@Name}", "{Name:format}", "{Name,width}") from
    /// <paramref name="args"/> by position; "{{" and "}}" are literal braces.
    /// </summary>
    public static LogEvent Create(LogLevel level, EventId eventId, Exception? exception, string format, params object?[] args)
    {
        var logEvent = new LogEvent
        {
            Time = DateTimeOffset.UtcNow,
            Level = level,
            Id = eventId.Id,
            Format = format,
            Exception = exception?.ToString(),
        };

        var message = new StringBuilder();
        var argIndex = 0;
        for (var i = 0; i < format.Length; i++)
        {
            var c = format[i];
            if ((c == '{' || c == '}') && i + 1 < format.Length && format[i + 1] == c)
            {
                message.Append(c);
                i++;
                continue;
            }

            var end = c == '{' ? format.IndexOf('}', i + 1) : -1;
            if (end < 0 || argIndex >= args.Length)
            {
                message.Append(c);
                continue;
            }

            var hole = format.Substring(i + 1, end - i - 1);
            var nameEnd = hole.IndexOfAny(new[] { ',', ':' });
            var name = (nameEnd < 0 ? hole : hole.Substring(0, nameEnd)).TrimStart('@', '$');
            var value = args[argIndex++];
            message.Append(string.Format(CultureInfo.InvariantCulture, "{0" + (nameEnd < 0 ? "" : hole.Substring(nameEnd)) + "}", Render(value)));
            logEvent.Properties[name] = value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
            i = end;
        }

        logEvent.Message = message.ToString();
        return logEvent;
    }

    // As Microsoft.Extensions.Logging renders values: null as "(null)", sequences joined by ", ".
    private static object Render(object? value) => value switch
    {
        null => "(null)",
        string text => text,
        IEnumerable sequence => string.Join(", ", sequence.Cast<object?>().Select(x => x ?? "(null)")),
        _ => value,
    };

    /// <summary>Reads a LogEvent from JSON in any property-name casing.</summary>
    public static LogEvent Read(byte[] data)
        => JsonSerializer.Deserialize<LogEvent>(data, s_readOptions) ?? throw new JsonException("The JSON holds no log event");

    public override string ToString() => Message;
}

/// <summary>An exception carrying a LogEvent; its Message is the rendered message.</summary>
public class StructuredException : Exception
{
    private readonly LogEvent _logEvent;

    public StructuredException(LogEvent logEvent) : base(logEvent.Message)
    {
        _logEvent = logEvent;
    }

    public StructuredException(LogLevel level, string format, params object?[] args) : this(LogEvent.Create(level, format, args))
    {
    }

    public LogEvent ToLogEvent() => _logEvent;
}

/// <summary>A StructuredException that also names the HTTP status to answer with.</summary>
public class StructuredHttpException : StructuredException
{
    public StructuredHttpException(int statusCode, string format, params object?[] args) : base(LogLevel.Error, format, args)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
