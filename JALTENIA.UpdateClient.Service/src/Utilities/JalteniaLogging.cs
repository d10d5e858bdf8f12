using Klukule.IO;
using Serilog;
using Serilog.Extensions.Logging;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Logger factories that write to a file of their own and also to the service's log.
/// </summary>
internal static class JalteniaLogging
{
    public const string OutputTemplate = "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// A factory writing to DataDir/Logs/&lt;name&gt;.log, e.g. the migration report.
    /// </summary>
    public static ILoggerFactory CreateFileLoggerFactory(DirectoryReference dataDir, string name)
    {
        return CreateFileLoggerFactory(FileReference.Combine(dataDir, "Logs", name + ".log"));
    }

    public static ILoggerFactory CreateFileLoggerFactory(FileReference file)
    {
        var logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(file.FullName, outputTemplate: OutputTemplate)
            .WriteTo.Logger(Log.Logger)
            .CreateLogger();
        return new SerilogLoggerFactory(logger, dispose: true);
    }
}
