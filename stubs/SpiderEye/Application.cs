// Plain stand-in for the SpiderEye web-view library (a renderer): the application's message loop and its windows.
using System.Collections.Generic;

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

    public static void Exit() => System.Windows.Forms.Application.ExitThread();

    internal static void Opened(Window window)
    {
        if (!_openWindows.Contains(window))
        {
            _openWindows.Add(window);
        }
    }

    internal static void Closed(Window window)
    {
        _openWindows.Remove(window);
        if (ExitWithLastWindow && _openWindows.Count == 0)
        {
            Exit();
        }
    }
}
