// Plain stand-in for the SpiderEye web-view library (a renderer): prepares Windows Forms for the windows.
namespace SpiderEye.Windows;

public static class WindowsApplication
{
    public static void Init()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
