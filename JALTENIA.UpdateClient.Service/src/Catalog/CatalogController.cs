/*
 * Exposes two read-only HTTP GET endpoints that pass the catalog provider's available and
 * installed catalogs straight back as 200 OK bodies, with no shaping of their own.
 */
using JALTENIA.UpdateClient.Service.Utilities;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.UpdateClient.Service.Catalog;

[ApiController]
public class CatalogController : JalteniaControllerBase
{
    private readonly ICatalogProvider _catalogProvider;

    public CatalogController(ICatalogProvider catalogProvider)
    {
        _catalogProvider = catalogProvider;
    }

    [HttpGet("/api/v1/catalog/available")]
    [ProducesResponseType(typeof(AvailableCatalogResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAvailableCatalogAsync()
    {
        // Passing RequestAborted lets the provider stop its work when the client disconnects.
        return Ok(await _catalogProvider.GetAvailableCatalogAsync(HttpContext.RequestAborted));
    }

    [HttpGet("/api/v1/catalog/installed")]
    [ProducesResponseType(typeof(InstalledCatalogResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetInstalledCatalogAsync()
    {
        return Ok(await _catalogProvider.GetInstalledCatalogAsync(HttpContext.RequestAborted));
    }
}
