using Klukule.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Serilog;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using JALTENIA.UpdateClient.Service.Utilities;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.V1Migration;
using JALTENIA.UpdateClient.Service.Auth;
using JALTENIA.UpdateClient.Service.Persistency.Entities;
using JALTENIA.UpdateClient.Service.Entities;
using JALTENIA.UpdateClient.Service.Backend.Api;
using JALTENIA.UpdateClient.Service.Services;
using JALTENIA.UpdateClient.Service.JALTENIA;
using JALTENIA.UpdateClient.Service.Backend;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.FileProviders;

namespace JALTENIA.UpdateClient.Service
{
    internal class ClientApp
    {
        public static SemVer Version { get; } = GetVersion();
        public static string DeploymentEnvironment { get; } = GetEnvironment();
        /// <summary>
        /// This is new per process; the "n" format gives 32 hex digits with no hyphens.
        /// </summary>
        public static string SessionId { get; } = Guid.NewGuid().ToString("n");
        public static DirectoryReference AppDir { get; } = GetAppDir();
        
        private static DirectoryReference s_dataDir = DirectoryReference.Combine(GetAppDir(), "Data");
        public static DirectoryReference DataDir => s_dataDir;
        public static DirectoryReference ConfigDir { get; } = DirectoryReference.Combine(GetAppDir(), "Defaults");

        private static FileReference? s_clientConfigFile;
        /// <summary>
        /// Throws InvalidOperationException while the backing field is null.
        /// </summary>
        public static FileReference ClientConfigFile => s_clientConfigFile ?? throw new InvalidOperationException("ClientConfigFile has not been initialized");
        
        private static FileReference? s_databaseFile;
        public static FileReference DatabaseFile => s_databaseFile ?? throw new InvalidOperationException("DatabaseFile has not been initialized");

        public static IReadOnlyList<string> Args { get; private set; } = null!;
        public static bool DisableSelfUpdate { get; private set; }
        /// <summary>
        /// Service mode holds only on Windows, and only when started as a Windows service.
        /// </summary>
        public static bool IsServiceMode => OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();
        
        private static SemVer GetVersion()
        {
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // An empty product version maps to 0.0.0, so parsing never receives an empty string.
            if(string.IsNullOrEmpty(version.ProductVersion))
                return SemVer.Parse("0.0.0");
            
            return SemVer.Parse(version.ProductVersion);
        }

        /// <summary>
        /// Exit codes are 1 when v1 migration fails, -1 for an unsupported auth method, and 0 after
        /// the host stops.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            CommandLineArguments cmdLine = CommandLineArguments.Parse(args);
            
            ClientSettings settings = new ClientSettings();
            Migrator? v1Migrator = null;
            IConfiguration configuration;
            // Migration mode requires -v1to2-apikey and takes its configuration from the migrator.
            // Args and DisableSelfUpdate keep their defaults.
            if (cmdLine.TryGetValue("-v1to2-config", out string? v1ConfigPath))
            {
                string apiKey = cmdLine.GetRequiredValue<string>("-v1to2-apikey");

                Directory.CreateDirectory(DataDir.FullName);
                v1Migrator = new Migrator(new FileReference(v1ConfigPath), apiKey, settings, DataDir);
                if (!v1Migrator.TryMigrateConfig())
                {
                    Log.Fatal("Failed to migrate UpdateUtility v1 config");
                    return 1;
                }

                configuration = v1Migrator.Config;
            }
            else
            {
                DataDir.Directory.Create();

                FileReference? serverConfigFile = cmdLine.TryGetValueAsFilepath("--config");
                // --config is optional, but if given the file must exist.
                if (serverConfigFile != null && !serverConfigFile.Exists())
                    throw new FileNotFoundException($"Failed to find config file {serverConfigFile.FullName}");
                
                Args = cmdLine;
                DisableSelfUpdate = cmdLine.Contains("--disable-self-update");
                configuration = CreateConfig(cmdLine.Contains("--read-installed-config"), serverConfigFile);
            }

            // Everything after this point sees only the UpdateClient section, so every key needs
            // that prefix in every source, e.g. the environment variable UpdateClient__HttpPort.
            configuration = configuration.GetSection(ClientSettings.SectionName);   
            configuration.Bind(settings);

            // A command-line --log-json overrides the configured value. It must be applied before
            // either logger is built, because the console sink reads it.
            if (cmdLine.TryGetValue("--log-json", out bool val))
                settings.LogJsonToStdOut = val;

            LoggerConfiguration defaultLoggerConfig = new LoggerConfiguration()
                .WriteTo.Console(settings)
                .WithJalteniaConfig(settings);

            // A bootstrap logger lets the startup lines below be written before the container
            // exists. It is replaced once the container is built.
            Log.Logger = defaultLoggerConfig.CreateBootstrapLogger(); // First configuration
            Log.Information("Client started, session {SessionId}, version {Version}", ClientApp.SessionId, Version);
            Log.Information("AppDir = {AppDir}", AppDir);
            Log.Information("DataDir = {DataDir}", DataDir);
            Log.Information("Deployment environment = {Environment}", DeploymentEnvironment);
            Log.Information("IsServiceMode = {IsService}", IsServiceMode);
            
            {
                HostApplicationBuilder builder = new HostApplicationBuilder();
                builder.Configuration.AddConfiguration(configuration);
                
                if(IsServiceMode)
                    builder.Services.AddWindowsService();
                
                builder.Services.AddSerilog(); // Resolves ILogger 
                builder.Logging.AddSerilog(); // Uses Serilog as default logging provider

                // Options are bound from the section again, so the --log-json override applied to
                // the local settings object is not visible through IOptions<ClientSettings>.
                builder.Services.Configure<ClientSettings>(configuration);
                builder.Services.AddTransient<ClientInfo>();
                builder.Services.AddTransient<IClientInfo>((x) => x.GetRequiredService<ClientInfo>());

                // The lambda runs at first resolution, and the singleton keeps whichever
                // Log.Logger is current then for the container's lifetime.
                builder.Services.AddSingleton((x) => Log.Logger);
                builder.Services.AddTransient((x) =>
                {
                    ILogger<PersistencyDb> logger = x.GetRequiredService<ILogger<PersistencyDb>>();
                    // Each resolution opens the database and brings it up to date. It blocks on
                    // Result because registration factories cannot be async.
                    return PersistencyDb.CreateAndEnsureUpdated(DatabaseFile, logger).Result;
                });

                builder.Services.AddTransient<JalteniaVersionSource>();
                builder.Services.AddTransient<JalteniaTrayApp>();
                // The registered service is whatever CreateAuthProvider returns for the current
                // settings, not the activated AuthProvider itself.
                builder.Services.AddCascadingTransient<AuthProvider>((x) =>
                {
                    ClientSettings authSettings = x.GetRequiredService<IOptions<ClientSettings>>().Value;
                    AuthProvider provider = ActivatorUtilities.CreateInstance<AuthProvider>(x);
                    return provider.CreateAuthProvider(authSettings);
                });
                
                builder.Services.AddTransient<JalteniaCommandHandler>();
                builder.Services.AddTransient<UpdateServiceSession>();

                // Exactly one hosted service runs: either the v1 migration or the normal updater.
                if (v1Migrator != null)
                {
                    builder.Services.AddSingleton(v1Migrator);
                    builder.Services.AddHostedService<V1MigratorService>();
                }
                else
                {
                    builder.Services.AddHostedService<UpdaterService>(); // Used by v2
                }
                
                ServiceProvider container = builder.Services.BuildServiceProvider();
                Microsoft.Extensions.Logging.ILogger runtimeLogger = container.GetRequiredService<ILogger<ClientApp>>();
                
                Log.Logger = new LoggerConfiguration()
                    .WriteTo.Console(settings)
                    .WithJalteniaConfig(settings)
                    .CreateLogger();
                
                runtimeLogger.LogInformation("Client started, session {SessionId}, version {Version}", ClientApp.SessionId, Version);
                runtimeLogger.LogInformation("AppDir = {AppDir}", AppDir);
                runtimeLogger.LogInformation("DataDir = {DataDir}", DataDir);
                runtimeLogger.LogInformation("Deployment environment = {Environment}", DeploymentEnvironment);
                runtimeLogger.LogInformation("IsServiceMode = {IsService}", IsServiceMode);

                // An unknown auth method exits with -1 before the database is migrated or the host
                // runs.
                switch (settings.AuthMethod)
                {
                    case AuthMethod.SteamTicket: runtimeLogger.LogInformation("Auth Method = Steam"); break;
                    case AuthMethod.ClientKey: runtimeLogger.LogInformation("Auth Method = Key"); break;
                    default: runtimeLogger.LogCritical("Client auth method must be either 'ClientKey' or 'SteamTicket'"); return -1;
                }

                // The backup sits beside the database with a .bak extension, e.g. client.db backs
                // up to client.bak.
                DatabaseMigrator migrator = new DatabaseMigrator(container.GetRequiredService<PersistencyDb>(), DatabaseFile.ChangeExtension(".bak"));
                await migrator.Migrate();
                
                // This is set only after migration succeeds, so it stays unset if migration
                // throws.
                ServiceContainer.Instance = container;
                
                await container.RunAsync((cts) => runtimeLogger.LogInformation("Client will listen on {Url}", new Uri($"http://localhost:{settings.HttpPort}")));
                return 0;
            }
        }
        
        private static string GetEnvironment()
        {
            // This is the same variable ASP.NET Core reads. Unset or empty means Production, which
            // selects appsettings.Production.json.
            string? environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (string.IsNullOrEmpty(environment))
                environment = Microsoft.Extensions.Hosting.Environments.Production;

            return environment;
        }
        
        /// <summary>
        /// Later sources override earlier ones. The registry comes first, then appsettings.json
        /// (required), Build, environment and User files, the --config file, environment variables,
        /// and last the in-memory DataDir override.
        /// </summary>
        private static IConfiguration CreateConfig(bool readInstalledConfig, FileReference? serverConfigFile)
        {
            IConfigurationBuilder configurationBuilder = new ConfigurationBuilder();
            string? dataDirOverride = null;
            
            if (OperatingSystem.IsWindows())
            {
                // When reading the installed config, look for settings stored in the registry
                if (readInstalledConfig)
                {
                    configurationBuilder = configurationBuilder.Add(new RegistryConfigurationSource(
                        Registry.LocalMachine, 
                        "SOFTWARE\\JALTENIA\\UpdateUtility", 
                        "UpdateClient"));
                }
                else
                {
                    // The installed DataDir is used only when this process is the installed
                    // executable, so a copy run from elsewhere does not take it.
                    string? installedExecutable = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\JALTENIA\\UpdateUtility", "InstalledExecutable", null) as string;
                    if (!string.IsNullOrEmpty(installedExecutable))
                    {
                        FileReference installedExeRef = new FileReference(installedExecutable);
                        FileReference appExeRef = new FileReference(Assembly.GetExecutingAssembly().Location);
                        if (installedExeRef == appExeRef)
                        {
                            dataDirOverride = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\JALTENIA\\UpdateUtility", "DataDir", null) as string; 
                        }
                    }
                }
            }

            configurationBuilder = configurationBuilder
                .SetBasePath(AppDir.FullName)
                .AddJsonFile("appsettings.json", false, false)
                .AddJsonFile("appsettings.Build.json", true, false)
                .AddJsonFile($"appsettings.{ClientApp.DeploymentEnvironment}.json", true, false)
                .AddJsonFile("appsettings.User.json", true, false);

            if (serverConfigFile != null)
            {
                configurationBuilder = configurationBuilder.AddJsonFile(serverConfigFile.FullName, true, true);
            }
            
            configurationBuilder = configurationBuilder
                .AddEnvironmentVariables();

            // Technical settings that can not be read from the installed registry key
            Dictionary<string, string?> technicalSettings = new Dictionary<string, string?>();
            // The in-memory source is added last, so the registry DataDir beats files and
            // environment variables.
            if(!readInstalledConfig && !string.IsNullOrEmpty(dataDirOverride))
                technicalSettings.Add($"{ClientSettings.SectionName}:DataDir", dataDirOverride);

            configurationBuilder.Add(new MemoryConfigurationSource() { InitialData = technicalSettings });
            return configurationBuilder.Build();
        }
        
        private static DirectoryReference GetAppDir() => new FileReference(Assembly.GetExecutingAssembly().Location).Directory;
    }
}
