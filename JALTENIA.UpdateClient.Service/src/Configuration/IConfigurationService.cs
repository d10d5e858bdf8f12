/*
 * A key-value configuration store with two scopes: global, and per installation keyed by
 * installation id. Both scopes can read a single key or the whole set as a dictionary, and both
 * can write. Only global keys can be deleted, and that call reports success as a bool.
 */
namespace JALTENIA.UpdateClient.Service.Configuration;

public interface IConfigurationService
{
  public Task<Dictionary<string, string>> GetGlobalConfigurationAsync(CancellationToken cancellationToken = default);
  public Task<string> GetGlobalConfigurationAsync(string key, CancellationToken cancellationToken = default);
  public Task SetGlobalConfigurationAsync(string key, string value, CancellationToken cancellationToken = default);
  public Task<bool> DeleteGlobalConfigurationAsync(string key, CancellationToken cancellationToken = default);

  public Task SetInstallationConfigurationAsync(int installationId, string key, string value, CancellationToken cancellationToken = default);
  public Task<string> GetInstallationConfigurationAsync(int installationId, string key, CancellationToken cancellationToken = default);
  public Task<Dictionary<string, string>> GetInstallationConfigurationAsync(int installationId, CancellationToken cancellationToken = default);
}
