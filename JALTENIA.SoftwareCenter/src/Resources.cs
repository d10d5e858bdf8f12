using System.Drawing;

namespace JALTENIA.SoftwareCenter;

internal static class Resources
{
    /// <summary>The tray icon, read from the embedded icon.ico.</summary>
    public static Icon AppIcon { get; } = new(typeof(Resources).Assembly.GetManifestResourceStream("JALTENIA.SoftwareCenter.icon.ico")!);
}
