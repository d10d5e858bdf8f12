/*
 * Creates and deletes application shortcuts: each of the four public methods picks the desktop or
 * start-menu folder and hands it to a shared create or remove helper. Both helpers build the file
 * path the same way, as the name plus an extension chosen by platform, so a shortcut created under
 * a name is removed by that same name. On Windows the .lnk is written through the WScript.Shell
 * COM object; elsewhere a plain-text desktop entry is written, replacing any earlier file of that
 * name.
 */
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Desktop and start-menu shortcuts: .lnk files in the common desktop and programs folders on Windows; elsewhere
/// freedesktop .desktop entries on the desktop ($XDG_DESKTOP_DIR, else ~/Desktop) and in the applications menu
/// ($XDG_DATA_HOME/applications, else ~/.local/share/applications).
/// </summary>
internal static class ShortcutUtils
{
    public static void CreateDesktopShortcut(string name, FileReference target, DirectoryReference workingDirectory, int iconIndex, string arguments)
    {
        CreateShortcut(GetDesktopFolder(), name, target, workingDirectory, iconIndex, arguments);
    }

    public static void CreateStartMenuShortcut(string name, FileReference target, DirectoryReference workingDirectory, int iconIndex, string arguments)
    {
        CreateShortcut(GetStartMenuFolder(), name, target, workingDirectory, iconIndex, arguments);
    }

    public static void RemoveDesktopShortcut(string name) => RemoveShortcut(GetDesktopFolder(), name);

    public static void RemoveStartMenuShortcut(string name) => RemoveShortcut(GetStartMenuFolder(), name);

    private static void RemoveShortcut(DirectoryReference folder, string name)
    {
        // Deleting is skipped when the file is absent, so removing a shortcut twice does nothing.
        var file = GetShortcutFile(folder, name);
        if (FileReference.Exists(file))
            FileReference.Delete(file);
    }

    private static void CreateShortcut(DirectoryReference folder, string name, FileReference target, DirectoryReference workingDirectory, int iconIndex, string arguments)
    {
        // The folder is created first because File.WriteAllText does not create missing folders,
        // and the menu or desktop folder may not exist yet.
        DirectoryReference.CreateDirectory(folder);
        var file = GetShortcutFile(folder, name);
        if (OperatingSystem.IsWindows())
        {
            // Bound late through dynamic, so the properties of the COM shortcut object are set by
            // name at run time.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            var shortcut = shell.CreateShortcut(file.FullName);
            shortcut.TargetPath = target.FullName;
            shortcut.Arguments = arguments;
            shortcut.WorkingDirectory = workingDirectory.FullName;
            // IconLocation takes "path,index", so index 0 gives "app.exe,0", the first icon stored
            // inside the target executable.
            shortcut.IconLocation = $"{target.FullName},{iconIndex}";
            shortcut.Save();
            return;
        }

        // The target path is quoted in Exec so that spaces in it survive, while the arguments
        // follow unquoted.
        File.WriteAllText(file.FullName,
            $"[Desktop Entry]\nType=Application\nName={name}\nExec=\"{target.FullName}\" {arguments}\nPath={workingDirectory.FullName}\nIcon={target.FullName}\nTerminal=false\n");
    }

    private static FileReference GetShortcutFile(DirectoryReference folder, string name)
    {
        // A shortcut named "Game" becomes "Game.lnk" on Windows and "Game.desktop" elsewhere.
        return FileReference.Combine(folder, name + (OperatingSystem.IsWindows() ? ".lnk" : ".desktop"));
    }

    private static DirectoryReference GetDesktopFolder()
    {
        if (OperatingSystem.IsWindows())
            return DirectoryReference.GetSpecialFolder(Environment.SpecialFolder.CommonDesktopDirectory)!;

        var desktop = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
        return string.IsNullOrEmpty(desktop) ? DirectoryReference.Combine(GetHomeFolder(), "Desktop") : new DirectoryReference(desktop);
    }

    private static DirectoryReference GetStartMenuFolder()
    {
        if (OperatingSystem.IsWindows())
            return DirectoryReference.GetSpecialFolder(Environment.SpecialFolder.CommonPrograms)!;

        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return DirectoryReference.Combine(string.IsNullOrEmpty(dataHome) ? DirectoryReference.Combine(GetHomeFolder(), ".local", "share") : new DirectoryReference(dataHome), "applications");
    }

    private static DirectoryReference GetHomeFolder() => new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
}
