/*
 * Lets DI consumers read the session values that ClientApp keeps in static members, together with
 * the injected configuration. Each property reads ClientApp at access time, so DataDir reflects
 * whatever Main finally chose rather than a copy taken at construction.
 */
using Klukule.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Service
{
    /// <summary>
    /// Exposes information of the currently running client session.
    /// </summary>
    public class ClientInfo
    {
        private readonly IConfiguration _configuration;
        private readonly IOptions<ClientSettings> _clientSettings;
        
        public SemVer Version => ClientApp.Version;
        public string Environment => ClientApp.DeploymentEnvironment;
        public string SessionId => ClientApp.SessionId;
        public DirectoryReference AppDir => ClientApp.AppDir;
        public DirectoryReference DataDir => ClientApp.DataDir;
        public IConfiguration Configuration => _configuration;
        public bool IsServiceMode => ClientApp.IsServiceMode;
        
        public ClientInfo(IConfiguration configuration, IOptions<ClientSettings> clientSettings)
        {
            _configuration = configuration;
            _clientSettings = clientSettings;
        }
    }
}
