// Plain stand-in for the SpiderEye web-view library (a renderer): the application's message loop and its windows.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SpiderEye;

public static class Application
{
    private static readonly List<Window> _openWindows = new();

    public static IEnumerable<Window> OpenWindows => _openWindows.ToArray();

    public static EmbeddedContentProvider? ContentProvider { get; set; }

    public static bool ExitWithLastWindow { get; set; } = true;

    /// <summary>The handlers every page can call.</summary>
    public static WindowBridge GlobalBridge { get; } = new();

    public static void AddGlobalHandler(object handler) => GlobalBridge.AddHandler(handler);

    public static void Run(Window window, string url)
    {
        window.LoadUrl(url);
        window.Show();
        Run();
    }

    public static void Run() => System.Windows.Forms.Application.Run();

    /// <summary>Message boxes being shown: each runs a loop of its own.</summary>
    internal static int OpenDialogs { get; set; }

    /// <summary>
    /// Ends the message loop. Under Mono a quit ends only the innermost loop, so while a message box is shown it is closed
    /// first and the quit follows once the application's own loop runs again (a timer's tick, unlike an invoke, makes the
    /// message box's loop see that it was closed).
    /// </summary>
    public static void Exit()
    {
        if (OpenDialogs == 0)
        {
            System.Windows.Forms.Application.ExitThread();
            return;
        }
        System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList().ForEach(dialog => dialog.Close());
        var retry = new Timer { Interval = 10 };
        retry.Tick += (sender, args) =>
        {
            retry.Dispose();
            Exit();
        };
        retry.Start();
    }

    internal static void Opened(Window window)
    {
        if (!_openWindows.Contains(window))
        {
            _openWindows.Add(window);
        }
    }

    internal static void Closed(Window window)
    {
        if (_openWindows.Remove(window) && ExitWithLastWindow && _openWindows.Count == 0)
        {
            Exit();
        }
    }
}
