/*
 * Runs the client as a long-lived web host. ExecuteAsync logs the paths and server URLs, waits for
 * a machine-wide single-instance mutex, then builds and runs a host with Serilog, the injected
 * configuration and the Startup class, keeping the mutex until the host stops. Configure must run
 * first, because it fills the argument array handed to the host. Under the Windows service
 * manager, the default service lifetime is replaced by a nested subclass. In that subclass OnStart
 * blocks until the application has started, while WaitForStartAsync returns as soon as OnStart is
 * entered.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Klukule.IO;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Serilog;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace JALTENIA.UpdateClient.Service.Commands.Service;

[Command("service", "run", "Runs the JALTENIA Update Client service")]
internal class RunCommand : Command
{
    private readonly ClientSettings _clientSettings;
    private readonly IConfiguration _config;
    /// <summary>
    /// Stays empty until Configure runs, so calling ExecuteAsync without Configure starts the host
    /// with no command-line options.
    /// </summary>
    private string[] _args = Array.Empty<string>();

    public RunCommand(ClientSettings settings, IConfiguration config)
    {
        _clientSettings = settings;
        _config = config;
    }

    public override void Configure(CommandLineArguments arguments, ILogger logger)
    {
        base.Configure(arguments, logger);
        // The host's command-line source rejects the single-dash options of the commands (-v1to2-config=...).
        _args = arguments.GetRawArray().Where(x => x.StartsWith("--")).ToArray();
    }

    public override async Task<int> ExecuteAsync(ILogger logger)
    {
        logger.LogInformation("Client version: {Version}", ClientApp.Version);
        logger.LogInformation("App directory: {AppDir}", ClientApp.AppDir);
        logger.LogInformation("Data directory: {DataDir}", ClientApp.DataDir);
        logger.LogInformation("Client config: {ConfigFile}", ClientApp.ClientConfigFile);
        logger.LogInformation("Using servers: {BackendServer}, {StorageServer}, {AuthorizationServer}", _clientSettings.BackendServerUrl, _clientSettings.StorageServerUrl, _clientSettings.AuthServerUrl);
        logger.LogInformation("Running as a service: {IsService}", ClientApp.IsServiceMode);

        // Acquisition starts at once; the one-second delay only decides whether the waiting
        // message is logged.
        var aquireTask = SingleInstanceMutex.AcquireAsync("Global\\JalteniaUpdateUtility-390AC81C-927F-40DE-95ED-4B4E7488AD70");
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(1));

        // Losing the race only logs; the same acquire task is still awaited below, so this
        // instance blocks until the other one releases the mutex.
        if (await Task.WhenAny(aquireTask, timeoutTask) == timeoutTask)
        {
            logger.LogInformation("Another agent instance is already running. Waiting for it to terminate");
        }
        
        // Disposal at the end of the method releases the mutex after RunAsync returns, so a second
        // instance cannot start its host while this one runs.
        using var mutex = await aquireTask;
        {
            using var host = CreateHostBuilderWithCert(_args, _config, _clientSettings, null).Build();
            await host.RunAsync();
        }
        
        return 0;
    }

    private static IHostBuilder CreateHostBuilderWithCert(string[] args, IConfiguration config, ClientSettings clientSettings, X509Certificate2 sslCert)
    {
        var builder = Host.CreateDefaultBuilder(args)
            .UseSerilog()
            .ConfigureAppConfiguration(builder => builder.AddConfiguration(config))
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseUrls();
                webBuilder.UseWebRoot("FrontendApp");
                webBuilder.ConfigureKestrel((options) =>
                {
                    // Max request size of 256mb
                    options.Limits.MaxRequestBodySize = 268435456;
                    // A request body that averages under 10 bytes per second is aborted once the
                    // 60-second grace period has passed.
                    options.Limits.MinRequestBodyDataRate = new MinDataRate(bytesPerSecond: 10, TimeSpan.FromSeconds(60));
                    options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(250);
                    var port = clientSettings.HttpPort;
                    var localhostOnly = clientSettings.ListenLocalhostOnly;
                    // With port 0 neither explicit listener is added; otherwise the endpoint binds
                    // loopback or every interface and speaks HTTP/1.1 only.
                    if (port != 0)
                    {
                        if (localhostOnly)
                        {
                            options.ListenLocalhost(port, configure => configure.Protocols = HttpProtocols.Http1);
                        }
                        else
                        {
                            options.ListenAnyIP(port, configure => configure.Protocols = HttpProtocols.Http1);
                        }
                    }
                });
                webBuilder.UseStartup<Startup>();
            });
                
        // Both checks must pass, and the OS check also limits the Windows-only lifetime types to
        // Windows.
        if (OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
        {
            try
            {
                builder = builder.UseWindowsService();
                builder = builder.ConfigureServices(services =>
                {
                    // replace singleton that was created by default
                    var lifetime = services.First(x => x.ImplementationType == typeof(WindowsServiceLifetime));
                    services.Remove(lifetime);
                    services.AddSingleton<IHostLifetime, CustomWindowsServiceLifetime>();
                });
            }
            catch (InvalidOperationException)
            {
                // Running not as a windows service
            }
        }

        return builder;
    }

    [SupportedOSPlatform("windows")]
    private sealed class CustomWindowsServiceLifetime : WindowsServiceLifetime, IHostLifetime
    {
        /*
            Following code is basically 100% copied, however we are overriding the service start, so it doesn't trigger the "service failed to respond to start command".
         */
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly ILogger _logger;
        /// <summary>
        /// Set from the ApplicationStarted callback registered in the constructor; OnStart waits on
        /// it.
        /// </summary>
        private readonly ManualResetEventSlim _applicationStarted = new ManualResetEventSlim(initialState: false);
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting WaitForStartAsync continuation off the
        /// thread that calls OnStart, which then goes on to block.
        /// </summary>
        private readonly TaskCompletionSource _serviceStarting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public CustomWindowsServiceLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime, ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
       {
            _applicationLifetime = applicationLifetime;
            _applicationLifetime.ApplicationStarted.Register(() => _applicationStarted.Set());
            _logger = loggerFactory.CreateLogger<CustomWindowsServiceLifetime>();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _applicationStarted.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The host calls this through IHostLifetime. The base task completes only after
        /// base.OnStart runs, and here that happens only after the application has started, which
        /// itself needs this method to return. Completing on _serviceStarting breaks that circular
        /// wait.
        /// </summary>
        public async Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            var serviceStarted = base.WaitForStartAsync(cancellationToken);
            var completed = await Task.WhenAny(serviceStarted, _serviceStarting.Task);
            // Awaiting the finished task passes on its exception or cancellation.
            await completed;
        }

        protected override void OnStart(string[] args)
        {
            _logger.LogInformation("Win32 service starting...");
            _serviceStarting.TrySetResult();
            // Override the default windows service startup behaviour and wait to the application to start before blocking
            _applicationStarted.Wait();
            // Runs only after startup, so the service manager receives the start acknowledgement
            // once the application is up.
            base.OnStart(args);
            _logger.LogInformation("Win32 service startup complete");
        }
    }
}
