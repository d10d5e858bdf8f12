// Plain stand-in for the SpiderEye web-view library (a renderer): a window icon read from an .ico file.
using System;
using System.IO;

namespace SpiderEye;

public class AppIcon
{
    private AppIcon(System.Drawing.Icon icon) => Icon = icon;

    internal System.Drawing.Icon Icon { get; }

    /// <summary>The icon file &lt;name&gt;.ico in directory; a relative directory is taken from the program's folder.</summary>
    public static AppIcon FromFile(string name, string directory)
        => new(new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, directory, name + ".ico")));
}
