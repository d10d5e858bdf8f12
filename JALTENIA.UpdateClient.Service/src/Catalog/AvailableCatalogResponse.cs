/*
 * Plain data shapes for the available-catalog answer, nested as suite, product, branch and
 * version. Every list starts empty and every string starts as an empty string, so a newly built
 * response carries no null collections or names.
 */
namespace JALTENIA.UpdateClient.Service.Catalog;

/// <summary>
/// The available catalog: suites with their products, and the products outside any suite.
/// </summary>
public class AvailableCatalogResponse
{
    public List<AvailableCatalogSuite> Suites { get; set; } = [];
    public List<AvailableCatalogProduct> Products { get; set; } = [];
}

public class AvailableCatalogSuite
{
    public string Name { get; set; } = string.Empty;
    public List<AvailableCatalogProduct> Products { get; set; } = [];
}

public class AvailableCatalogProduct
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Permissions listed on the product itself; each branch below carries its own separate list.
    /// </summary>
    public List<string> RequiredPermissions { get; set; } = [];
    public string DefaultInstallationPath { get; set; } = string.Empty;
    public List<AvailableCatalogBranch> Branches { get; set; } = [];
}

public class AvailableCatalogBranch
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> RequiredPermissions { get; set; } = [];
    public List<AvailableCatalogVersion> Versions { get; set; } = [];
}

public class AvailableCatalogVersion
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Marks a version as the latest one; nothing in these classes checks how many versions in a
    /// branch carry it.
    /// </summary>
    public bool IsLatest { get; set; }
}
