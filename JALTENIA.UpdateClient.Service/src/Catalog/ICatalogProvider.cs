/*
 * Contract for building catalog views: the products available to install and the installations
 * already recorded.
 */
using System.Text.Json.Serialization;

using JALTENIA.UpdateClient.Service.Persistency;

namespace JALTENIA.UpdateClient.Service.Catalog;

public interface ICatalogProvider
{
  public Task<AvailableCatalogResponse> GetAvailableCatalogAsync(CancellationToken cancellationToken = default);

  public Task<InstalledCatalogResponse> GetInstalledCatalogAsync(CancellationToken cancellationToken = default);
}
