/*
 * Takes installer switches as properties and writes them into the client's JSON config file.
 * ExecuteAsync first makes sure the config directory and file exist, seeding the file with an
 * empty object. It then reads the file, sets the server URLs and client alias, branches on
 * AuthMethod to set the method and its credentials, and saves the file once at the end. It returns
 * 0 on success and 1 for an unknown method or any thrown exception; in both failing cases the
 * edited values are never saved.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Klukule.IO;
using Microsoft.Extensions.Logging;

namespace JALTENIA.UpdateClient.Service.Commands;

[Command("configure", "Command used by the installer for purposes initial configuration", Advertise = false)]
internal class InstallerConfigurationCommand : Command
{
    [CommandLine("-ClientId=", Required = true)]
    [Description("Name/alias of the client")]
    public string ClientId { get; set; } = "";
    
    [CommandLine("-BackendUrl=", Required = true)]
    [Description("URL of the server")]
    public string BackendUrl { get; set; }
    
    /// <summary>
    /// Without an initializer this stays null when the switch is not given. JsonValue.Create then
    /// returns null, so the key is written as a JSON null rather than left out.
    /// </summary>
    [CommandLine("-StorageUrl=")]
    [Description("URL of the storage server")]
    public string StorageUrl { get; set; }
    
    [CommandLine("-AuthUrl=")]
    [Description("URL of the storage server")]
    public string AuthUrl { get; set; }
    
    /// <summary>
    /// Matched case-sensitively against "Anonymous", "ServiceAccount" and "Interactive".
    /// "anonymous" or any other spelling ends in the default branch and exit code 1.
    /// </summary>
    [CommandLine("-AuthMethod=")]
    [Description("Authentication method to use")]
    public string AuthMethod { get; set; } = "Anonymous";
    
    /// <summary>
    /// Only written when AuthMethod is ServiceAccount; if left at the empty default, an empty
    /// string is stored.
    /// </summary>
    [CommandLine("-ServiceKey=")]
    [Description("Service key for authentication")]
    public string ServiceKey { get; set; } = "";

    [CommandLine("-Username=")]
    [Description("Username for ServiceAccount based authentication")]
    public string Username { get; set; } = "";
    public override async Task<int> ExecuteAsync(ILogger logger)
    {
        try
        {
            // The directory must exist first, or writing the seed file below would fail.
            if (!DirectoryReference.Exists(ClientApp.ClientConfigFile.Directory))
                DirectoryReference.CreateDirectory(ClientApp.ClientConfigFile.Directory);
            // On a first run there is no file, so "{}" gives ReadAsync a valid empty JSON object
            // to load.
            if (!FileReference.Exists(ClientApp.ClientConfigFile))
                await FileReference.WriteAllTextAsync(ClientApp.ClientConfigFile, "{}");
            
            var file = await Utilities.JsonConfigFile.ReadAsync(ClientApp.ClientConfigFile);
            
            logger.LogInformation("Settings backend server URL to \"{BackendUrl}\"", BackendUrl);
            // Each setting is one flat property whose name holds the colon, e.g.
            // "UpdateClient:BackendServerUrl", not a nested object.
            file.Root["UpdateClient:BackendServerUrl"] = JsonValue.Create(BackendUrl);
            
            logger.LogInformation("Setting storage server URL to \"{StorageUrl}\"", StorageUrl);
            file.Root["UpdateClient:StorageServerUrl"] = JsonValue.Create(StorageUrl);
            
            logger.LogInformation("Setting auth server URL to \"{AuthUrl}\"", AuthUrl);
            file.Root["UpdateClient:AuthServerUrl"] = JsonValue.Create(AuthUrl);
            
            logger.LogInformation("Setting client alias to \"{ClientAlias}\"", ClientId);
            file.Root["UpdateClient:ClientAlias"] = JsonValue.Create(ClientId);
            
            switch (AuthMethod)
            {
                case "Anonymous":
                {
                    // Writes the method and drops the credentials, so none left from an earlier
                    // run stays in the file.
                    logger.LogInformation("Setting auth method to Anonymous");
                    
                    // Enum ToString yields the member name, so the stored text is "Anonymous", the
                    // same as the case label.
                    file.Root["UpdateClient:AuthMethod"] = JsonValue.Create(JALTENIA.UpdateClient.Service.AuthMethod.Anonymous.ToString());
                    file.Root.Remove("UpdateClient:ServiceKey");
                    file.Root.Remove("UpdateClient:Username");
                    
                    break;
                }

                case "ServiceAccount":
                {
                    logger.LogInformation("Setting auth method to ServiceAccount");
                    
                    file.Root["UpdateClient:AuthMethod"] = JsonValue.Create(JALTENIA.UpdateClient.Service.AuthMethod.ServiceAccount.ToString());

                    logger.LogInformation("Setting service key");
                    file.Root["UpdateClient:ServiceKey"] = JsonValue.Create(ServiceKey);
                    
                    logger.LogInformation("Setting username to \"{Username}\"", Username);
                    file.Root["UpdateClient:Username"] = JsonValue.Create(Username);
                    
                    break;
                }

                case "Interactive":
                {
                    logger.LogInformation("Setting auth method to Interactive");
                    
                    // Unlike Anonymous, this leaves any ServiceKey and Username from an earlier
                    // run in the file.
                    file.Root["UpdateClient:AuthMethod"] = JsonValue.Create(JALTENIA.UpdateClient.Service.AuthMethod.Interactive.ToString());
                    
                    break;
                }
                
                default:
                {
                    // An unknown method writes nothing and gives exit code 1 for the installer.
                    logger.LogError("Unknown authentication method \"{AuthMethod}\"", AuthMethod);
                    // Returning here skips WriteAsync, so the URL and alias already set on the
                    // in-memory root are discarded.
                    return 1;
                }
            }
            
            await file.WriteAsync(ClientApp.ClientConfigFile);
        }
        catch (Exception e)
        {
            // Catches failures from creating the directory, seeding, reading or writing the file
            // alike.
            logger.LogError(e, "Could not set the installer data");
            return 1;
        }
        
        return 0;
    }
}
