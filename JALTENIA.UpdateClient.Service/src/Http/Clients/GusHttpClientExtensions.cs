using System.Security.Cryptography;
using System.Text;
using JALTENIA.UpdateClient.Service.Utilities;

namespace JALTENIA.UpdateClient.Service.Http.Clients;

internal static class GusHttpClientExtensions
{
    /// <summary>
    /// A stable id of this machine, sent to the update server with telemetry and log uploads.
    /// </summary>
    public static string GenerateHwid(this IGusHttpClient client)
    {
        return BuildPatchUtils.EncodeHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
    }
}
