/*
 * Owns the main SpiderEye window and the system tray icon. CreateOrFocusWindow runs under a lock
 * and reuses the stored window while it is still among Application.OpenWindows. Otherwise it
 * builds, wires and loads a new window whose Closed handler clears the field and shows a toast
 * saying the app keeps running. RegisterTrayIcon builds a tray menu whose items reopen the window,
 * open the log folder, ask the local backend (address from BackendUrlProvider) to upload logs, or
 * exit; double-clicking the icon also reopens the window. Dispose releases whichever of the window
 * and icon exist.
 */
using System.Diagnostics;
using JALTENIA.SoftwareCenter.Api.V2;
using Klukule.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using SpiderEye;
using SpiderEye.Windows;

namespace JALTENIA.SoftwareCenter.Services;

internal class WindowProviderService(BackendUrlProvider provider, ILogger<WindowProviderService> logger) : IDisposable
{
    private SpiderEye.Window? _window;
    private NotifyIcon? _trayIcon;
    readonly object _lock = new();

    public SpiderEye.Window CreateOrFocusWindow()
    {
        lock (_lock)
        {
            if (_window == null || !SpiderEye.Application.OpenWindows.Contains(_window))
            {
                _window = new SpiderEye.Window()
                {
                    Title = "JALTENIA Software Center",
                    Icon = AppIcon.FromFile("icon", "."),
                    EnableDevTools = SoftwareCenterApp.Args.Contains("--devtools"),
                    MinSize = new(1200, 800)
                };
                _window.Bridge.AddHandler(new DialogApiBridgeV2(_window));
                _window.Closed += (sender, args) =>
                {
                    // Clearing the field makes the next CreateOrFocusWindow call build a fresh
                    // window instead of showing the closed one.
                    _window = null;
                    // A toast failure is only logged, so the Closed handler does not throw because
                    // of it.
                    try
                    {
                        new ToastContentBuilder()
                            .AddText("JALTENIA Software Center je stále spuštěno", AdaptiveTextStyle.Caption)
                            .AddText("Pro zobrazení okna nebo ukončení aplikace použijte ikonu v notifikační oblasti", AdaptiveTextStyle.Body)
                            .Show();
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Failed to show toast notification");
                    }
                };
                _window.LoadUrl("index.html");
                _window.Show();
            } else
            {
                _window.Show();
            }
        }
        // The tray callers ignore the returned window, while LaunchCommand passes it to
        // Application.Run.
        return _window;
    }

    public void RegisterTrayIcon()
    {
        var openMainMenuItem = new ToolStripMenuItem("Otevřít JALTENIA Software Center");
        openMainMenuItem.Click += (sender, args) =>
        {
            CreateOrFocusWindow();
        };

        var openLogsFolder = new ToolStripMenuItem("Zobrazit provozní logy");
        openLogsFolder.Click += (sender, args) =>
        {
            // On Windows the shell opens the path directly; elsewhere xdg-open receives it in
            // quotes, so a path with spaces stays one argument.
            var folder = SoftwareCenterApp.UpdateUtilityDataDir;
            if (DirectoryReference.GetSpecialFolder(Environment.SpecialFolder.CommonApplicationData) is not null)
            {
                // Elsewhere than on Windows xdg-open opens the folder (Mono cannot start a folder through the shell).
                Process.Start(OperatingSystem.IsWindows() ? new ProcessStartInfo()
                {
                    FileName = folder.FullName, // Directory path
                    UseShellExecute = true // Opens in File Explorer
                } : new ProcessStartInfo("xdg-open", $"\"{folder.FullName}\""));
            }
        };

        var uploadLogs = new ToolStripMenuItem("Nahrát logy");
        // The toast is shown first, and a failure to show it is only logged, so the upload request
        // still runs.
        uploadLogs.Click += async (sender, args) =>
        {
            try
            {
                new ToastContentBuilder()
                .AddText("Zahájeno nahrávání logů na server", AdaptiveTextStyle.Caption)
                .AddText("Proces může chvíli trvat, po dokončení procesu nahrávání budete upozorněni o výsledku operace.", AdaptiveTextStyle.Body)
                .Show();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to show toast notification");
            }

            using var client = new HttpClient();
            try
            {
                var baseUri = new Uri(provider.GetUrl());
                var result = await client.GetAsync(new Uri(baseUri, "/api/v1/logs/upload"));
                if (result.IsSuccessStatusCode)
                {
                    // On success, the response text is shown as the message; the fallback text is
                    // used only if the read yields null.
                    SpiderEye.MessageBox.Show(await result.Content.ReadAsStringAsync() ?? "Logy nahrány", "Nahrání logů");
                } else
                {
                    // On a non-success status, the body is parsed with LogEvent.Read and its
                    // Message is shown, with a generic failure text when Message is null.
                    var body = LogEvent.Read(await result.Content.ReadAsByteArrayAsync());
                    SpiderEye.MessageBox.Show(body.Message ?? "Nahrání logů selhalo", "Nahrání logů");
                }
            }
            catch (Exception)
            {
                // Any exception, whether from URL parsing, the request or reading the body, ends
                // in the same generic failure box.
                SpiderEye.MessageBox.Show("Nahrání logů selhalo", "Nahrání logů");
            }
        };

        var exit = new ToolStripMenuItem("Ukončit");
        exit.Click += (sender, args) => {
            // Exit makes Application.Run return in LaunchCommand, which then stops and disposes
            // the hosted services.
            SpiderEye.Application.Exit();
        };

        // Create tray icon
        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add(openMainMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(openLogsFolder);
        contextMenu.Items.Add(uploadLogs);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(exit);

        // Storing the icon in _trayIcon lets Dispose remove it from the notification area.
        _trayIcon = new NotifyIcon()
        {
            Icon = Resources.AppIcon, // Load .ico file
            ContextMenuStrip = contextMenu,
            Visible = true,
            Text = "JALTENIA Software Center"
        };
        _trayIcon.DoubleClick += (sender, args) =>
        {
            CreateOrFocusWindow();
        };
    }

    public void Dispose()
    {
        _window?.Dispose();
        _trayIcon?.Dispose();
    }
}
