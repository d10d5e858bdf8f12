/*
 * Script phases: one Pre and one Post for each of install, update, repair and uninstall.
 */
namespace JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;

public enum ScriptType
{
    Unknown = 0,
    PreInstall = 1,
    PreUpdate = 2,
    PreRepair = 3,
    PreUninstall = 4,
    PostInstall = 5,
    PostUpdate = 6,
    PostRepair = 7,
    PostUninstall = 8,
};
