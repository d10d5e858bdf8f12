/*
 * Starts the update client and holds its process-wide state. Main parses the command line, builds
 * the layered configuration twice, binds it into one ClientSettings instance and sets up Serilog.
 * It then runs the optional V1 migration, rejects an unknown auth method, brings the database up
 * to date and hands the command to CommandDispatcher through a DI container. The first
 * configuration pass only finds the data directory, and that directory must be final before the
 * client config and database paths are set and before the logger is built, because the log file
 * lives under DataDir.
 */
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
using JALTENIA.UpdateClient.Service.Services;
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
        /// A fresh id for each process; the "n" format gives 32 hex digits without hyphens.
        /// </summary>
        public static string SessionId { get; } = Guid.NewGuid().ToString("n");
        public static DirectoryReference AppDir { get; } = GetAppDir();
        
        /// <summary>
        /// Starts as AppDir/Data, and Main replaces it when configuration sets
        /// UpdateClient:DataDir. Any read before that sees the default.
        /// </summary>
        private static DirectoryReference s_dataDir = DirectoryReference.Combine(GetAppDir(), "Data");
        public static DirectoryReference DataDir => s_dataDir;
        public static DirectoryReference ConfigDir { get; } = DirectoryReference.Combine(GetAppDir(), "Defaults");

        /// <summary>
        /// Set only in Main, so reading ClientConfigFile earlier throws InvalidOperationException;
        /// the same holds for DatabaseFile.
        /// </summary>
        private static FileReference? s_clientConfigFile;
        public static FileReference ClientConfigFile => s_clientConfigFile ?? throw new InvalidOperationException("ClientConfigFile has not been initialized");
        
        private static FileReference? s_databaseFile;
        public static FileReference DatabaseFile => s_databaseFile ?? throw new InvalidOperationException("DatabaseFile has not been initialized");

        /// <summary>
        /// Stays null until Main assigns it.
        /// </summary>
        public static IReadOnlyList<string> Args { get; private set; } = null!;
        public static bool DisableSelfUpdate { get; private set; }
        /// <summary>
        /// Is false on every non-Windows system without calling the service helper.
        /// </summary>
        public static bool IsServiceMode => OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();
        
        /// <summary>
        /// Reads the product version stored in the executing assembly's file and falls back to
        /// 0.0.0 when that is empty.
        /// </summary>
        private static SemVer GetVersion()
        {
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            if(string.IsNullOrEmpty(version.ProductVersion))
                return SemVer.Parse("0.0.0");
            
            return SemVer.Parse(version.ProductVersion);
        }

        /// <summary>
        /// Exit codes are 1 when v1 migration fails, -1 for an unsupported auth method, else the command's own (1 for
        /// a missing or unknown command).
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            CommandLineArguments cmdLine = CommandLineArguments.Parse(args);
            
            ClientSettings settings = new ClientSettings();
            IConfiguration configuration;
            // A --config path that is given but missing throws here, before any logger exists.
            FileReference? serverConfigFile = cmdLine.TryGetValueAsFilepath("--config");
            if (serverConfigFile != null && !serverConfigFile.Exists())
                throw new FileNotFoundException($"Failed to find config file {serverConfigFile.FullName}");
            
            Args = cmdLine;
            DisableSelfUpdate = cmdLine.Contains("--disable-self-update");
            bool readInstalledConfig = cmdLine.Contains("--read-installed-config");

            // A first pass finds the data directory; the second adds the client config file in it (or the --config file).
            string? configuredDataDir = CreateConfig(readInstalledConfig, serverConfigFile)[$"{ClientSettings.SectionName}:DataDir"];
            // A missing or empty value keeps AppDir/Data.
            if (!string.IsNullOrEmpty(configuredDataDir))
                s_dataDir = new DirectoryReference(configuredDataDir);
            // Without --config and with DataDir set to D:\Upd, this gives D:\Upd\client.json and
            // D:\Upd\client.db. A --config file takes the place of client.json, but the database
            // still goes into DataDir.
            s_clientConfigFile = serverConfigFile ?? FileReference.Combine(DataDir, "client.json");
            s_databaseFile = FileReference.Combine(DataDir, "client.db");
            // Created before the database and the daily log files are placed under it.
            DataDir.Directory.Create();
            // Rebuilt from the same sources with the client config file added, so a DataDir value
            // that is set only in that file does not move the data directory.
            configuration = CreateConfig(readInstalledConfig, ClientConfigFile);

            // Every key of the settings needs the UpdateClient prefix in every source, e.g. the environment variable
            // UpdateClient__HttpPort.
            configuration.GetSection(ClientSettings.SectionName).Bind(settings);

            // A boolean --log-json on the command line overrides whatever the configuration says.
            if (cmdLine.TryGetValue("--log-json", out bool val))
                settings.LogJsonToStdOut = val;

            // The file sink reads ClientApp.DataDir when this runs, so it has to come after
            // DataDir is settled.
            LoggerConfiguration defaultLoggerConfig = new LoggerConfiguration()
                .WriteTo.Console(settings)
                .WithJalteniaConfig(settings);

            // One logger for the whole run; the container's logging and the web host use it too.
            Log.Logger = defaultLoggerConfig.CreateBootstrapLogger();
            Log.Information("Client started, session {SessionId}, version {Version}", ClientApp.SessionId, Version);
            Log.Information("AppDir = {AppDir}", AppDir);
            Log.Information("DataDir = {DataDir}", DataDir);
            Log.Information("Deployment environment = {Environment}", DeploymentEnvironment);
            Log.Information("IsServiceMode = {IsService}", IsServiceMode);

            // Migration mode requires -v1to2-apikey. The V1 files are read from DataDir, and the migrated
            // client config is read back before the command runs. A failed config migration ends the run (1) before the
            // database is touched.
            if (cmdLine.TryGetValue("-v1to2-config", out string? v1ConfigPath))
            {
                string apiKey = cmdLine.GetRequiredValue<string>("-v1to2-apikey");

                using Migrator v1Migrator = new Migrator(settings);
                // The Migrator gets the settings as bound before migration, including DataDir.
                await v1Migrator.MigrateConfigAsync();
                if (!v1Migrator.ConfigMigrated)
                {
                    Log.Fatal("Failed to migrate UpdateUtility v1 config");
                    return 1;
                }
                // Runs only after the config migration has succeeded.
                await v1Migrator.MigrateDatabaseAsync();

                ((IConfigurationRoot)configuration).Reload();
                configuration.GetSection(ClientSettings.SectionName).Bind(settings);
            }
            
            {
                ServiceCollection services = new ServiceCollection();
                // The bound instance is registered directly. Configure also registers
                // IOptions<ClientSettings>, which binds the section again on its own.
                services.AddSingleton(configuration);
                services.AddSingleton(settings);
                services.Configure<ClientSettings>(configuration.GetSection(ClientSettings.SectionName));
                services.AddLogging(logging => logging.AddSerilog());

                using ServiceProvider container = services.BuildServiceProvider();
                Microsoft.Extensions.Logging.ILogger runtimeLogger = container.GetRequiredService<ILogger<ClientApp>>();

                // An unknown auth method exits with -1 before the database schema is updated or the
                // command runs; in migration mode the V1 data is written before this check.
                switch (settings.AuthMethod)
                {
                    case AuthMethod.Anonymous: runtimeLogger.LogInformation("Auth Method = Anonymous"); break;
                    case AuthMethod.ServiceAccount: runtimeLogger.LogInformation("Auth Method = ServiceAccount"); break;
                    case AuthMethod.Interactive: runtimeLogger.LogInformation("Auth Method = Interactive"); break;
                    default: runtimeLogger.LogCritical("Client auth method must be 'Anonymous', 'ServiceAccount' or 'Interactive'"); return -1;
                }

                // Brings the database up to date before any command uses it.
                (await PersistencyDb.CreateFromDefaultFileAsync()).Dispose();

                // All of this assembly's types are passed in so the dispatcher can find the
                // command, and its result becomes the process exit code.
                return await CommandDispatcher.RunAsync(container, typeof(ClientApp).Assembly.GetTypes(), cmdLine, runtimeLogger);
            }
        }
        
        /// <summary>
        /// An empty or unset ASPNETCORE_ENVIRONMENT becomes "Production". That name selects the
        /// appsettings.{environment}.json file.
        /// </summary>
        private static string GetEnvironment()
        {
            string? environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (string.IsNullOrEmpty(environment))
                environment = Microsoft.Extensions.Hosting.Environments.Production;

            return environment;
        }
        
        /// <summary>
        /// Sources added later override earlier ones. The order is: the registry (only with
        /// readInstalledConfig), appsettings.json (required, so Build throws if it is missing), the
        /// optional Build, environment-specific and User files, the given config file, environment
        /// variables, and last the in-memory overrides.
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
                    // A DataDir stored in the registry applies only when the registered
                    // InstalledExecutable is this very assembly (by FileReference equality), so a
                    // copy run from another folder keeps its own data directory.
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
                // Optional with reload on change, so a client.json that does not exist yet causes
                // no error and is picked up once it is written.
                configurationBuilder = configurationBuilder.AddJsonFile(serverConfigFile.FullName, true, true);
            }
            
            // Environment variables outrank every JSON file and the registry source.
            configurationBuilder = configurationBuilder
                .AddEnvironmentVariables();

            // Technical settings that can not be read from the installed registry key
            Dictionary<string, string?> technicalSettings = new Dictionary<string, string?>();
            // Added last, so a registry DataDir for the installed executable beats environment
            // variables and JSON. Otherwise the dictionary stays empty and the source contributes
            // nothing.
            if(!readInstalledConfig && !string.IsNullOrEmpty(dataDirOverride))
                technicalSettings.Add($"{ClientSettings.SectionName}:DataDir", dataDirOverride);

            configurationBuilder.Add(new MemoryConfigurationSource() { InitialData = technicalSettings });
            return configurationBuilder.Build();
        }
        
        /// <summary>
        /// Each static initializer that needs it calls this again, because AppDir is not guaranteed
        /// to be set when those initializers run.
        /// </summary>
        private static DirectoryReference GetAppDir() => new FileReference(Assembly.GetExecutingAssembly().Location).Directory;
    }
}
