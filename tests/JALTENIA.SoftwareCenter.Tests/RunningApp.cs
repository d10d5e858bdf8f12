using System.Collections.Concurrent;
using System.Reflection;
using JALTENIA.SoftwareCenter.Services;
using Klukule.IO;
using Microsoft.Extensions.DependencyInjection;

namespace JALTENIA.SoftwareCenter.Tests;

/// <summary>
/// The Software Center laid out as users get it - a SoftwareCenter folder inside the service's folder, here a temporary folder
/// with the service's appsettings.json ("ROOT" in it stands for that folder) and an empty JALTENIA.UpdateClient.exe - and its
/// launch command running on the UI thread, as Main runs it.
/// </summary>
internal sealed class RunningApp : IDisposable
{
    // Mono's Windows Forms posts every loop's quit to the thread that used it first, so all runs share one UI thread.
    private static readonly BlockingCollection<Action> _uiThread = new();
    private static readonly Control _ui = StartUiThread(_uiThread);
    private readonly TaskCompletionSource<int> _exit = new();
    private readonly WindowProviderService _windows;

    public RunningApp(string settings = """{"UpdateClient":{"HttpPort":5154}}""", params string[] args)
    {
        Directory.CreateDirectory(Path.Combine(Root, "SoftwareCenter"));
        File.WriteAllText(Path.Combine(Root, "appsettings.json"), settings.Replace("ROOT", Root));
        File.WriteAllText(Path.Combine(Root, "JALTENIA.UpdateClient.exe"), "");
        SoftwareCenterApp.AppDir = new(Path.Combine(Root, "SoftwareCenter"));
        SoftwareCenterApp.Args = CommandLineArguments.Parse(["launch", .. args]);
        var services = SoftwareCenterApp.CreateServices();
        _windows = services.GetRequiredService<WindowProviderService>();
        _uiThread.Add(() =>
        {
            using (services)
            {
                _exit.SetResult(SoftwareCenterApp.Run(services));
            }
        });
        // Setting up the tray and the window may already run queued calls: the program is up once its message loop runs.
        Assert.True(SpinWait.SpinUntil(() => OnUi(() => System.Windows.Forms.Application.MessageLoop), TimeSpan.FromSeconds(20)));
    }

    private static Control StartUiThread(BlockingCollection<Action> work)
    {
        Control? ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            foreach (var action in work.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "jsc-test-" + Guid.NewGuid().ToString("N"));

    public Task<int> Exit => _exit.Task;

    /// <summary>The tray icon's menu items; read on the UI thread.</summary>
    public IEnumerable<ToolStripItem> Menu
        => ((NotifyIcon)typeof(WindowProviderService).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(_windows)!).ContextMenuStrip.Items.Cast<ToolStripItem>();

    public int OpenWindows => OnUi(() => SpiderEye.Application.OpenWindows.Count());

    public T OnUi<T>(Func<T> action)
    {
        var call = _ui.BeginInvoke(action);
        Assert.True(call.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)), "The UI thread did not answer.");
        return (T)_ui.EndInvoke(call)!;
    }

    public void Click(string menuItem) => OnUi(() =>
    {
        Menu.Single(item => item.Text == menuItem).PerformClick();
        return true;
    });

    /// <summary>Waits for the message box titled "Nahrání logů", closes it and answers its text.</summary>
    public string CloseMessageBox()
    {
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var text = OnUi(() =>
            {
                var box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Nahrání logů");
                box?.Close();
                // Mono's message box draws its text, which it keeps in this field only.
                return (string?)box?.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
            });
            if (text != null)
            {
                return text;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("No message box was shown.");
    }

    public void Dispose()
    {
        if (!Exit.IsCompleted)
        {
            Click("Ukončit");
        }
        Directory.Delete(Root, true);
        if (!Exit.Wait(TimeSpan.FromSeconds(20)))
        {
            throw new TimeoutException("The program did not end.");
        }
    }
}
