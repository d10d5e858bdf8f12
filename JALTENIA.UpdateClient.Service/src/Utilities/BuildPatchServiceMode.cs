/*
 * Lists the four operations a build patch run performs: install, update, repair, uninstall.
 */
namespace JALTENIA.UpdateClient.Service.Utilities;

internal enum BuildPatchServiceMode
{
    Install,
    Update,
    Repair,
    Uninstall
}
