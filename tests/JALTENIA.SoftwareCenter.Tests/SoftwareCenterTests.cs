/*
 * Tests the Software Center tray program by starting its launch command through RunningApp and
 * driving it as a user would: clicking tray menu items on the UI thread, closing windows and
 * reading message boxes. Each test checks one behaviour: the menu and exit code, single-window
 * reuse, the backend URL's configuration order, opening the data folder, and the log-upload
 * message box. For the folder test, a fake xdg-open placed first on PATH stands in for the real
 * one. For the upload test, an HttpListener on a free port plays the service; it answers a single
 * request.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Klukule.IO;
using Microsoft.Extensions.Logging;

// One display, one tray and the program's static state: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALTENIA.SoftwareCenter.Tests;

public class SoftwareCenterTests
{
    /// <summary>
    /// Text of the tray item that opens the main window, used both in the menu assertion and in the
    /// clicks.
    /// </summary>
    private const string Open = "Otevřít JALTENIA Software Center";

    [Theory]
    [InlineData()]
    [InlineData("--tray")]
    public async Task Launch_RegistersTheTray_ShowsTheWindowUnlessTray_AndUkoncitEndsWithZero(params string[] args)
    {
        using var app = new RunningApp(args: args);

        Assert.Equal([Open, "Zobrazit provozní logy", "Nahrát logy", "Ukončit"],
            app.OnUi(() => app.Menu.OfType<ToolStripMenuItem>().Select(item => item.Text).ToArray()));
        // With no arguments the launch command shows the main window; with --tray it starts with
        // the tray icon only, so 1 versus 0.
        Assert.Equal(args.Length == 0 ? 1 : 0, app.OpenWindows);
        app.Click("Ukončit");
        // Racing against a 20-second delay makes a hung program fail the assertion instead of
        // blocking the test run.
        Assert.Same(app.Exit, await Task.WhenAny(app.Exit, Task.Delay(TimeSpan.FromSeconds(20))));
        Assert.Equal(0, await app.Exit);
    }

    [Fact]
    public void OpeningTwice_GivesOneWindow_AndClosingItKeepsTheProgramRunning()
    {
        using var app = new RunningApp(args: "--tray");

        app.Click(Open);
        // A second Open must bring back the existing window rather than add another one.
        app.Click(Open);
        Assert.Equal(1, app.OpenWindows);

        app.OnUi(() =>
        {
            System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(form => form.Text == "JALTENIA Software Center").Close();
            return true;
        });
        // Closing the last window removes it from the open list but must not end the tray program.
        Assert.Equal(0, app.OpenWindows);
        Assert.False(app.Exit.IsCompleted);

        // After the window was closed, Open creates a fresh one; clicking twice still gives only
        // one.
        app.Click(Open);
        app.Click(Open);
        Assert.Equal(1, app.OpenWindows);
    }

    [Fact]
    public async Task BackendUrl_IsTheServicePort_FromAppSettings_ThenClientJson_ThenTheEnvironment()
    {
        // RunningApp replaces ROOT with its temporary folder, so the data folder is Data inside
        // it.
        using var app = new RunningApp("""{"UpdateClient":{"HttpPort":5201,"DataDir":"ROOT/Data"}}""", "--tray");
        // Calls the handler a page would call; its answer is JSON, so the URL arrives quoted.
        Task<string?> GetUrl() => SpiderEye.Application.GlobalBridge.InvokeAsync("BackendUrlProvider", "GetUrl");

        Assert.Equal("\"http://localhost:5201\"", await GetUrl());

        Directory.CreateDirectory(Path.Combine(app.Root, "Data"));
        // Written after start and read on the next call: client.json in the data folder wins over
        // appsettings.json.
        File.WriteAllText(Path.Combine(app.Root, "Data", "client.json"), """{"UpdateClient":{"HttpPort":5202}}""");
        Assert.Equal("\"http://localhost:5202\"", await GetUrl());

        // The double underscore maps to the key UpdateClient:HttpPort; the environment wins over
        // both files.
        Environment.SetEnvironmentVariable("UpdateClient__HttpPort", "5203");
        try
        {
            Assert.Equal("\"http://localhost:5203\"", await GetUrl());
        }
        finally
        {
            // The environment is process-wide, so it is reset even when the assertion fails.
            Environment.SetEnvironmentVariable("UpdateClient__HttpPort", null);
        }
    }

    [Fact]
    public void ZobrazitProvozniLogy_OpensTheServiceDataFolder()
    {
        using var app = new RunningApp(args: "--tray");
        // A fake xdg-open (what the program starts to open a folder off Windows) records what it was asked to open.
        var bin = Directory.CreateDirectory(Path.Combine(app.Root, "bin")).FullName;
        var opened = Path.Combine(app.Root, "opened.txt");
        // Writing to .part and renaming means the poll below never reads a half-written file.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}.part && mv {opened}.part {opened}\n");
        Process.Start("chmod", $"+x {bin}/xdg-open").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder makes the fake be found before any real xdg-open.
        Environment.SetEnvironmentVariable("PATH", $"{bin}:{path}");
        try
        {
            app.Click("Zobrazit provozní logy");
            // Up to 100 tries of 100 ms, so about 10 seconds.
            for (var attempt = 0; attempt < 100 && !File.Exists(opened); attempt++)
            {
                Thread.Sleep(100);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // With no DataDir in these settings, the expected folder is Data inside the service's
        // folder.
        Assert.Equal(Path.Combine(app.Root, "Data"), File.ReadAllText(opened).Trim());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "Nahráno 3 souborů logů", false)]
    [InlineData(HttpStatusCode.InternalServerError, "Server logy nepřijal", false)]
    [InlineData(null, "Nahrání logů selhalo", false)]
    [InlineData(null, "Nahrání logů selhalo", true)] // without the service's appsettings.json its address cannot be read
    public async Task NahratLogy_ShowsWhatTheServiceAnswered(HttpStatusCode? status, string shown, bool withoutSettings)
    {
        // When status is null the listener is never started, so the upload meets a port nobody
        // listens on.
        var port = FreePort();
        using var service = new HttpListener();
        service.Prefixes.Add($"http://localhost:{port}/");
        if (status != null)
        {
            service.Start();
            // Not awaited: it answers the one upload request while the test goes on.
            _ = AnswerUploadAsync(service, status.Value, shown);
        }
        // With three dollar signs the JSON braces stay literal and only {{{port}}} is filled in.
        using var app = new RunningApp($$$"""{"UpdateClient":{"HttpPort":{{{port}}}}}""", "--tray");
        if (withoutSettings)
        {
            // Deleted after launch, so the test expects the address to be read when the upload
            // runs.
            File.Delete(Path.Combine(app.Root, "appsettings.json"));
        }

        // The box may already be shown within the click, which then returns once the box is closed.
        var message = Task.Run(app.CloseMessageBox);
        app.Click("Nahrát logy");

        // On OK the service's text is shown as is; on an error the LogEvent's message is shown.
        Assert.Equal(shown, await message);
    }

    /// <summary>Answers the upload as the service does: a text on success, else a LogEvent.</summary>
    private static async Task AnswerUploadAsync(HttpListener service, HttpStatusCode status, string text)
    {
        var context = await service.GetContextAsync();
        var options = new JsonSerializerOptions();
        JsonUtils.ConfigureJsonSerializer(options);
        // Serialized with the program's JSON settings, so the error body has the form the program
        // reads.
        var body = status == HttpStatusCode.OK ? text : JsonSerializer.Serialize(LogEvent.Create(LogLevel.Error, text), options);
        // Any other path gets 404, so a request sent elsewhere cannot produce the expected text.
        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/api/v1/logs/upload" ? (int)status : 404;
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick an unused port; it is read back and released for the
        // HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
