using JALTENIA.UpdateClient.Service.Utilities;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace JALTENIA.UpdateClient.Service.Http.Clients;

/// <summary>
/// Http client to fetch content chunks from the update server's storage
/// </summary>
public interface IGusStorageHttpClient : IBuildPatchSource, IHealthCheck
{
}
