/*
 * Works out the localhost URL of the local update client's HTTP endpoint. Configuration is built
 * twice: a first pass finds the data directory and the Installed flag, and a second pass adds that
 * directory's client.json before binding the UpdateClient section and reading HttpPort.
 * CreateConfig stacks its sources in a fixed order, so later sources override earlier ones: the
 * registry, then the appsettings files, then client.json, then environment variables.
 */
using JALTENIA.UpdateClient.Service;
using Klukule.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace JALTENIA.SoftwareCenter.Services
{
    public class BackendUrlProvider
    {
        private readonly ILogger<BackendUrlProvider> logger;

        public BackendUrlProvider(ILogger<BackendUrlProvider> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The service's DataDir, or null when it is not set and this is no installed Windows setup.
        /// </summary>
        internal static DirectoryReference? FindDataDir(out ClientSettings global)
        {
            // No server file is passed here, so DataDir and Installed can only come from the
            // registry, the appsettings files or environment variables.
            IConfiguration globalConfig = CreateConfig(true, null);

            global = new();
            globalConfig.GetSection("UpdateClient").Bind(global);

            DirectoryReference? dataDir = null;
            {
                // An explicit DataDir always wins; the ProgramData fallback applies only to an
                // installed setup on Windows.
                if (global.DataDir != null)
                {
                    dataDir = DirectoryReference.FromString(global.DataDir);
                }
                else if (global.Installed && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    DirectoryReference? commonApplicationData = DirectoryReference.GetSpecialFolder(Environment.SpecialFolder.CommonApplicationData);
                    if (commonApplicationData != null)
                    {
                        dataDir = DirectoryReference.Combine(commonApplicationData, "JALTENIA", "UpdateUtility", "Data");
                    }
                }
            }
            return dataDir;
        }

        public string GetUrl()
        {
            logger.LogInformation("Attempting to get the GUU URL using black magic");

            DirectoryReference? dataDir = FindDataDir(out ClientSettings global);

            // The registry is read in this pass only when the first pass found Installed set. A
            // null data directory means no client.json is layered in.
            IConfiguration serverConfig = CreateConfig(global.Installed, (dataDir == null) ? null : FileReference.Combine(dataDir, "client.json"));

            ClientSettings settings = new();
            serverConfig.GetSection("UpdateClient").Bind(settings);

            string url = $"http://localhost:{settings.HttpPort}";

            logger.LogInformation("Conjured GUU URL is {Url}", url);

            return url;
        }

        private static IConfiguration CreateConfig(bool readInstalledConfig, FileReference? serverConfigFile)
        {
            IConfigurationBuilder builder = new ConfigurationBuilder();
            if (OperatingSystem.IsWindows())
            {
                if (readInstalledConfig)
                {
                    // Added first, so every JSON file and environment variable can override these
                    // registry values.
                    builder = builder.Add(new RegistryConfigurationSource(Registry.LocalMachine, @"SOFTWARE\JALTENIA\UpdateUtility", "UpdateClient"));
                }
            }

            // appsettings.json is not optional, so Build throws if it is missing from the base
            // path. The Build and User variants may be absent.
            builder.SetBasePath(GetAssumedGuuAppDir())
                .AddJsonFile("appsettings.json", false)
                .AddJsonFile("appsettings.Build.json", true)
                .AddJsonFile("appsettings.User.json", true);

            if (serverConfigFile != null)
            {
                // This file is optional, so a data directory without client.json just falls
                // through to the environment variables.
                builder.AddJsonFile(serverConfigFile.FullName, optional: true, reloadOnChange: false);
            }
            builder
                .AddEnvironmentVariables();
            return builder.Build();
        }

        /// <summary>
        /// Returns the parent of the app directory when it holds either update executable.
        /// Otherwise it returns the ProgramData Install folder on Windows when that folder exists,
        /// and null in every other case.
        /// </summary>
        private static string? GetAssumedGuuAppDir()
        {
            DirectoryReference? parent = SoftwareCenterApp.AppDir.ParentDirectory;
            if (parent != null)
            {
                FileReference fileReference = FileReference.Combine(parent, "JALTENIA.UpdateUtility.exe");
                FileReference guuClientFileReference = FileReference.Combine(parent, "JALTENIA.UpdateClient.exe");
                if (FileReference.Exists(fileReference) || FileReference.Exists(guuClientFileReference))
                {
                    return parent.FullName;
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                DirectoryReference? commonApplicationData = DirectoryReference.GetSpecialFolder(Environment.SpecialFolder.CommonApplicationData);
                if (commonApplicationData != null)
                {
                    DirectoryReference directoryReference = DirectoryReference.Combine(commonApplicationData, "JALTENIA", "UpdateUtility", "Install");
                    if (DirectoryReference.Exists(directoryReference))
                    {
                        return directoryReference.FullName;
                    }
                }
            }
            return null;
        }
    }
}
