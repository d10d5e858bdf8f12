/*
 * Creates, updates and removes the Windows uninstall registry entry of an installation, stored
 * under HKLM at a key made of a fixed prefix plus the installation id. Creating sets the name,
 * publisher, location and icon, plus uninstall and modify commands that run the client
 * executable's installer verb with that id; updating changes only the version and size; removing
 * deletes the whole key. Creating and updating share SetVersion for those two values. Writing
 * under HKLM requires administrative rights.
 */
using System.Runtime.Versioning;
using JALTENIA.UpdateClient.Service.Persistency;
using Klukule.IO;
using Microsoft.Win32;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// The "Programs and Features" entry of an installation. Its uninstall and modify commands run this client's
/// installer command, which hands the job to the running service.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class RegistryUtils
{
    /// <summary>
    /// The installation id is appended directly, so id abc gives the key ending in
    /// Uninstall\JALTENIA_abc.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\JALTENIA_";

    public static void CreateUninstallEntry(ILogger logger, string installationId, DirectoryReference installationDirectory, ProductRow product, VersionRow version, long estimatedSize)
    {
        var client = FileReference.Combine(ClientApp.AppDir, "JALTENIA.UpdateClient.exe").FullName;
        // CreateSubKey opens the key when it already exists, so creating again overwrites the
        // earlier values.
        using var key = Registry.LocalMachine.CreateSubKey(UninstallKey + installationId);
        key.SetValue("DisplayName", product.ProductName);
        key.SetValue("Publisher", product.ProductAuthor);
        key.SetValue("InstallLocation", installationDirectory.FullName);
        key.SetValue("DisplayIcon", FileReference.Combine(installationDirectory, product.ProductExecutable).FullName);
        // The client path is quoted so a folder with spaces stays one argument.
        key.SetValue("UninstallString", $"\"{client}\" installer -AppId={installationId} -Uninstall");
        key.SetValue("ModifyPath", $"\"{client}\" installer -AppId={installationId} -Repair");
        SetVersion(key, version, estimatedSize);
        logger.LogInformation("Uninstall entry for installation {InstallationId} created", installationId);
    }

    public static void UpdateUninstallEntry(ILogger logger, string installationId, VersionRow version, long estimatedSize)
    {
        // Opened writable; a missing entry is only logged, never recreated here.
        using var key = Registry.LocalMachine.OpenSubKey(UninstallKey + installationId, true);
        if (key == null)
        {
            logger.LogWarning("Uninstall entry for installation {InstallationId} not found", installationId);
            return;
        }

        SetVersion(key, version, estimatedSize);
        logger.LogInformation("Uninstall entry for installation {InstallationId} updated", installationId);
    }

    public static void RemoveUninstallEntry(ILogger logger, string installationId)
    {
        // With throwOnMissingSubKey false, removing an entry that does not exist does not throw.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + installationId, false);
        logger.LogInformation("Uninstall entry for installation {InstallationId} removed", installationId);
    }

    /// <summary>
    /// Integer division truncates, e.g. 5,242,880 bytes gives 5120 and 1,500 bytes gives 1; the
    /// result is cast to int to be stored as a DWORD.
    /// </summary>
    private static void SetVersion(RegistryKey key, VersionRow version, long estimatedSize)
    {
        key.SetValue("DisplayVersion", version.VersionName);
        // EstimatedSize is in kilobytes.
        key.SetValue("EstimatedSize", (int)(estimatedSize / 1024), RegistryValueKind.DWord);
    }
}
