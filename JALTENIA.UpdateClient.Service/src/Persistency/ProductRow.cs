/*
 * Immutable record holding one product's fields; both extra constructors set Id to -1 and forward
 * to the primary constructor.
 */
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Persistency;

public record ProductRow(int Id, KHash ServerId, Guid ProductId, string ProductName, string ProductExecutable,
    string ProductIcon, string ProductAuthor, string LaunchArguments, bool RequiresAdministrator, bool IsService, string Suite, bool IsAvailable, int ShortcutIconIndex, string ProductPermission, string DefaultInstallationPath)
{
    /// <summary>
    /// Placeholder row: Id -1, KHash.Zero, Guid.Empty, empty strings, false flags and
    /// ShortcutIconIndex 0.
    /// </summary>
    public ProductRow()
        : this(-1, KHash.Zero, Guid.Empty, "", "", "", "", "", false, false, "", false, 0, "", "")
    {
    }

    /// <summary>
    /// Takes every field except Id, in the same order as the primary constructor, so a row can be
    /// built without an Id value.
    /// </summary>
    public ProductRow(KHash serverId, Guid productId, string productName, string productExecutable, string productIcon,
        string productAuthor, string launchArguments, bool requiresAdministrator, bool isService, string suite, bool isAvailable, int shortcutIconIndex, string productPermission, string defaultInstallationPath)
        : this(-1, serverId, productId, productName, productExecutable, productIcon, productAuthor, launchArguments,
            requiresAdministrator, isService, suite, isAvailable, shortcutIconIndex, productPermission, defaultInstallationPath)
    {
    }
}
