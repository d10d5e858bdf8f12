/*
 * Serilog helpers that Main chains onto one configuration: Console adds the console sink, and
 * WithJalteniaConfig adds the daily file sink.
 */
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.SystemConsole.Themes;
using System;

namespace JALTENIA.UpdateClient.Service
{
    internal static class LoggerExtensions
    {
        public static LoggerConfiguration Console(this Serilog.Configuration.LoggerSinkConfiguration sinkConfig, ClientSettings settings)
        {
            // In JSON mode each event becomes one JSON object with its message rendered, and no
            // theme or extra level filter applies.
            if (settings.LogJsonToStdOut)
                return sinkConfig.Console(new JsonFormatter(renderMessage: true), levelSwitch: null);

            ConsoleTheme theme;
            // Windows versions before 10 get SystemConsoleTheme, while every other system gets
            // ANSI colour codes.
            if (OperatingSystem.IsWindows() && System.Environment.OSVersion.Version < new Version(10, 0))
                theme = SystemConsoleTheme.Literate;
            else
                theme = AnsiConsoleTheme.Code;

            return sinkConfig.Console(
                restrictedToMinimumLevel: LogEventLevel.Debug,
                theme: theme,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:w3}] {Indent}{Message:l}{NewLine}{Exception}",
                formatProvider: null
            );
        }

        /// <summary>
        /// The service's own log: one file a day in DataDir/Logs.
        /// </summary>
        public static LoggerConfiguration WithJalteniaConfig(this LoggerConfiguration configuration, ClientSettings settings)
        {
            // With a daily rolling interval, Serilog inserts the date before ".log" in
            // "client-.log", so each day gets its own file.
            return configuration.WriteTo.File(
                Path.Combine(ClientApp.DataDir.FullName, "Logs", "client-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: Utilities.JalteniaLogging.OutputTemplate);
        }
    }
}
