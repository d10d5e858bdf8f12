/*
 * Holds the values bound from the UpdateClient configuration section. The property initializers
 * are defaults that stay in place for every key no source sets.
 */
using System;

namespace JALTENIA.UpdateClient.Service
{
    public class ClientSettings
    {
        public const string SectionName = "UpdateClient";
        
        public bool Installed { get; set; } = true;
        public int HttpPort { get; set; } = 5154;
        public bool ListenLocalhostOnly { get; set; } = true;
        /// <summary>
        /// Defaults to the enum's zero value; Main exits unless this is Anonymous, ServiceAccount or Interactive.
        /// </summary>
        public AuthMethod AuthMethod { get; set; }
        /// <summary>
        /// Stays null unless some source provides it; the same holds for the other null! members.
        /// </summary>
        public Uri BackendServerUrl { get; set; } = null!;
        
        /// <summary>
        /// Configuration binds TimeSpan values from strings such as "00:00:30", which equals this
        /// default.
        /// </summary>
        public TimeSpan DataPollingInterval { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan AutoUpdateCheckInterval { get; set; } = TimeSpan.FromHours(6);
        public bool AutoInstallUpdates { get; set; } = true;
        public TimeSpan SelfUpdateCheckInterval { get; set; } = TimeSpan.FromHours(24);

        public TimeSpan SessionRefreshInterval { get; set; } = TimeSpan.FromMinutes(10);
        
        public Uri StorageServerUrl { get; set; } = null!;
        public Uri AuthServerUrl { get; set; } = null!;
        /// <summary>
        /// Main reads this key from the first configuration pass to move the data directory. A
        /// value set only in the client config file is bound here but does not move it.
        /// </summary>
        public string DataDir { get; set; } = null!;
        public bool LogJsonToStdOut { get; set; } = false;
        public string ClientAlias { get; set; } = null!;
        public TorvorioThemeVariant ThemeVariant { get; set; }
        public string ServiceKey { get; set; } = null!;
        public string Username { get; set; } = null!;
        /// <summary>
        /// Where the V1 migration reads the list of update servers.
        /// </summary>
        public Uri V1ServerListUrl { get; set; } = new Uri("https://updates.example/api/v1/Agent/MCP");
    }
}
