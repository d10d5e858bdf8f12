// Plain stand-in for the SpiderEye web-view library (a renderer): a Windows Forms message box.
namespace SpiderEye;

public static class MessageBox
{
    public static void Show(string text, string title)
    {
        Application.OpenDialogs++;
        try
        {
            System.Windows.Forms.MessageBox.Show(text, title);
        }
        finally
        {
            Application.OpenDialogs--;
        }
    }
}
