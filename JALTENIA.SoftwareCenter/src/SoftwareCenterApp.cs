using JALTENIA.SoftwareCenter.Commands;
using JALTENIA.SoftwareCenter.Services;
using Klukule.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JALTENIA.SoftwareCenter;

public static class SoftwareCenterApp
{
    /// <summary>
    /// The folder of the executable; the service is looked for in its parent folder.
    /// </summary>
    public static DirectoryReference AppDir { get; internal set; } = new(AppDomain.CurrentDomain.BaseDirectory);

    public static CommandLineArguments Args { get; internal set; } = CommandLineArguments.Parse([]);

    /// <summary>
    /// False when started to the tray only (--tray).
    /// </summary>
    public static bool ShowWindow => !Args.Contains("--tray");

    /// <summary>
    /// The service's data folder: its configured DataDir, else the installed Windows default, else the
    /// service's default Data folder beside it.
    /// </summary>
    public static DirectoryReference UpdateUtilityDataDir
        => BackendUrlProvider.FindDataDir(out _) ?? DirectoryReference.Combine(AppDir.ParentDirectory!, "Data");

    [STAThread]
    public static int Main(string[] args)
    {
        SpiderEye.Windows.WindowsApplication.Init();
        Args = CommandLineArguments.Parse(args);
        using var services = CreateServices();
        return Run(services);
    }

    internal static ServiceProvider CreateServices() => new ServiceCollection()
        .AddLogging(logging => logging.AddConsole())
        .AddSingleton<BackendUrlProvider>()
        .AddSingleton<WindowProviderService>()
        .AddTransient<LaunchCommand>()
        .BuildServiceProvider();

    /// <summary>
    /// Runs the command named by Args (launch) on this thread and returns its exit code.
    /// </summary>
    internal static int Run(IServiceProvider services)
    {
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(SoftwareCenterApp).FullName!);
        return CommandDispatcher.RunAsync(services, typeof(SoftwareCenterApp).Assembly.GetTypes(), Args, logger).GetAwaiter().GetResult();
    }
}
