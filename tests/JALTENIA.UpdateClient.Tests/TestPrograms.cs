/*
 * Runs this repository's built programs with `dotnet` as child processes, collecting stdout and
 * stderr into one buffer. A class fixture starts the servers program on three free loopback ports.
 * A per-test service instance owns a temp root, an HTTP port, a client.json and its own
 * environment. Tests poll a condition, over HTTP or against the captured output, every 200 ms
 * until a deadline or until the program exits. Disposal kills process trees and deletes the temp
 * folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// A program of this repository, built beside the tests, run as its own process the way its users start it.
/// </summary>
public sealed class ProgramProcess : IAsyncDisposable
{
    /// <summary>
    /// The folder above the framework folder names the build configuration, so the programs are
    /// looked up in the same configuration as the tests.
    /// </summary>
    private static readonly string s_buildDir = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name; // Debug or Release

    /// <summary>
    /// Five levels up from …/tests/JALTENIA.UpdateClient.Tests/bin/Debug/net10.0/ go through Debug,
    /// bin, the test project and tests, and reach the repository root.
    /// </summary>
    public static string RepoRoot { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// The programs must already be built there; nothing here builds them.
    /// </summary>
    public static string ServiceDll { get; } = Path.Combine(RepoRoot, "JALTENIA.UpdateClient.Service/bin", s_buildDir, "net10.0/JALTENIA.UpdateClient.dll");
    public static string StubServersDll { get; } = Path.Combine(RepoRoot, "stubs/Servers/bin", s_buildDir, "net10.0/StubServers.dll");

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    private ProgramProcess(string dll, IEnumerable<string> args, IDictionary<string, string> environment)
    {
        // Both streams must be redirected for the line events below to fire.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each item as one argument, so spaces in paths or values stay intact.
        startInfo.ArgumentList.Add(dll);
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        // The child inherits this process's environment; these entries add to it or override it.
        foreach (var (name, value) in environment)
            startInfo.Environment[name] = value;

        _process = new Process { StartInfo = startInfo };
        // Both streams feed one buffer, with lines in arrival order; the events fire on other
        // threads, hence the lock in Append.
        _process.OutputDataReceived += (_, e) => Append(e.Data);
        _process.ErrorDataReceived += (_, e) => Append(e.Data);
        _process.Start();
        // Reading must start after Start; unread pipes could fill up and block the child.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public bool HasExited => _process.HasExited;

    public static ProgramProcess Start(string dll, IEnumerable<string> args, IDictionary<string, string> environment) => new(dll, args, environment);

    public async Task<int> WaitForExitAsync(TimeSpan timeout)
    {
        // On timeout WaitForExitAsync throws a cancellation exception and leaves the process
        // running for DisposeAsync to kill.
        using var cancellation = new CancellationTokenSource(timeout);
        await _process.WaitForExitAsync(cancellation.Token);
        _process.WaitForExit(); // the output is complete once this returns
        return _process.ExitCode;
    }

    /// <summary>
    /// Waits until the condition holds, failing with the program's output after the timeout.
    /// </summary>
    public async Task WaitUntilAsync(Func<Task<bool>> condition, TimeSpan timeout, string what)
    {
        var deadline = DateTime.UtcNow + timeout;
        // The condition is checked before the deadline, so one that already holds returns at once.
        // The last check may come up to 200 ms after the deadline.
        while (!await condition())
        {
            // An exited program fails the wait at once, with its output, instead of running out
            // the timeout; a condition met after the exit still passes, since it is checked first.
            if (DateTime.UtcNow > deadline || HasExited)
                throw new TimeoutException($"{what} did not happen. Output:\n{Output}");
            await Task.Delay(200);
        }
    }

    public Task WaitForOutputAsync(string text, TimeSpan timeout) => WaitUntilAsync(() => Task.FromResult(Output.Contains(text)), timeout, $"\"{text}\"");

    public static int GetFreePort()
    {
        // Port 0 lets the OS pick a free port; the listener releases it on dispose so the caller
        // can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            // The whole tree is killed, and the wait stops Dispose from running on a live process.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }

        _process.Dispose();
    }

    private void Append(string? line)
    {
        // A null line marks the end of a stream and is skipped.
        if (line != null)
            lock (_output) _output.AppendLine(line);
    }
}

/// <summary>
/// The stand-in servers on free loopback ports, recording into a run folder of their own.
/// </summary>
public sealed class StubServersFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync; null until then.
    /// </summary>
    private ProgramProcess _process = null!;

    /// <summary>
    /// Each URL takes its own free port when the fixture is built, before the servers start.
    /// </summary>
    public Uri GusUrl { get; } = new($"http://127.0.0.1:{ProgramProcess.GetFreePort()}/");
    public Uri StorageUrl { get; } = new($"http://127.0.0.1:{ProgramProcess.GetFreePort()}/");
    public Uri UacUrl { get; } = new($"http://127.0.0.1:{ProgramProcess.GetFreePort()}/");
    public string RunDir { get; } = Directory.CreateTempSubdirectory("jaltenia-stubs-").FullName;

    public async Task InitializeAsync()
    {
        _process = ProgramProcess.Start(ProgramProcess.StubServersDll,
            [$"--GusUrl={GusUrl}", $"--StorageUrl={StorageUrl}", $"--UacUrl={UacUrl}", $"--RunDir={RunDir}"], new Dictionary<string, string>());
        // Initialization waits only for this line, for at most 30 seconds.
        await _process.WaitForOutputAsync("Account server (UAC) listening", TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        await _process.DisposeAsync();
        // The folder is deleted after the process is killed, so the process no longer uses its
        // files.
        Directory.Delete(RunDir, true);
    }
}

/// <summary>
/// The service with a data folder of its own: its settings go into DataDir/client.json (so the API can change them),
/// only the data folder comes from the environment. Shortcuts land in the instance's own home folder.
/// </summary>
public sealed class ServiceInstance : IAsyncDisposable
{
    /// <summary>
    /// Null until StartAsync; one-shot commands use their own short-lived process.
    /// </summary>
    private ProgramProcess? _process;

    public ServiceInstance(StubServersFixture? servers = null, Dictionary<string, object?>? settings = null)
    {
        // Port and Root are set by their initializers before this body runs, so Port is usable
        // here. Without servers, the three URLs are null.
        Settings = new Dictionary<string, object?>
        {
            ["UpdateClient:HttpPort"] = Port,
            ["UpdateClient:BackendServerUrl"] = servers?.GusUrl.ToString(),
            ["UpdateClient:StorageServerUrl"] = servers?.StorageUrl.ToString(),
            ["UpdateClient:AuthServerUrl"] = servers?.UacUrl.ToString(),
        };
        // Caller keys get the "UpdateClient:" prefix and override the defaults; for example,
        // "HttpPort" replaces the free port.
        foreach (var (key, value) in settings ?? [])
            Settings["UpdateClient:" + key] = value;
        Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/") };
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("jaltenia-service-").FullName;
    public string DataDir => Path.Combine(Root, "Data");
    public string HomeDir => Path.Combine(Root, "home");
    public int Port { get; } = ProgramProcess.GetFreePort();
    public Dictionary<string, object?> Settings { get; }
    public HttpClient Client { get; }
    public string Output => _process?.Output ?? "";

    /// <summary>
    /// More environment variables for the service (e.g. ASPNETCORE_ENVIRONMENT).
    /// </summary>
    public Dictionary<string, string> ExtraEnvironment { get; } = [];

    /// <summary>
    /// Starts `service run` and waits until it answers.
    /// </summary>
    public async Task<ServiceInstance> StartAsync(params string[] extraArgs)
    {
        WriteSettings();
        // Self-update is always disabled; extra arguments follow it.
        _process = ProgramProcess.Start(ProgramProcess.ServiceDll, ["service", "run", "--disable-self-update", .. extraArgs], Environment());
        // Refused connections surface as HttpRequestException and count as not ready yet; any
        // other exception ends the wait.
        await _process.WaitUntilAsync(async () =>
        {
            try
            {
                return (await Client.GetAsync("health/live")).IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }, TimeSpan.FromSeconds(60), "Service start");
        // Returning the instance lets `await new ServiceInstance(...).StartAsync()` be written in
        // one line.
        return this;
    }

    /// <summary>
    /// Runs a one-shot command of the service against this data folder.
    /// </summary>
    public async Task<(int ExitCode, string Output)> RunCommandAsync(params string[] args)
    {
        // Settings never overwrite an existing client.json, so an earlier `configure` or API
        // change wins.
        WriteSettings();
        // Disposing the process kills it if it is still running, for example after a timeout.
        await using var process = ProgramProcess.Start(ProgramProcess.ServiceDll, args, Environment());
        var exitCode = await process.WaitForExitAsync(TimeSpan.FromSeconds(60));
        return (exitCode, process.Output);
    }

    /// <summary>
    /// StartAsync must have run first, or _process is null.
    /// </summary>
    public Task WaitUntilAsync(Func<Task<bool>> condition, string what, int seconds = 30) =>
        _process!.WaitUntilAsync(condition, TimeSpan.FromSeconds(seconds), what);

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        if (_process != null)
            await _process.DisposeAsync();
        _process = null;
        // Deleting the root also removes client.json, the database and the home folder.
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }

    private void WriteSettings()
    {
        Directory.CreateDirectory(DataDir);
        var file = Path.Combine(DataDir, "client.json");
        if (!File.Exists(file))
            File.WriteAllText(file, new JsonObject(Settings.Select(x => KeyValuePair.Create(x.Key, JsonValue.Create(x.Value) as JsonNode))).ToJsonString());
    }

    /// <summary>
    /// The four entries are set after ExtraEnvironment is copied, so they override any entries of
    /// the same name.
    /// </summary>
    private Dictionary<string, string> Environment() => new(ExtraEnvironment)
    {
        ["UpdateClient__DataDir"] = DataDir,
        ["HOME"] = HomeDir,
        ["XDG_DESKTOP_DIR"] = Path.Combine(HomeDir, "Desktop"),
        ["XDG_DATA_HOME"] = Path.Combine(HomeDir, ".local/share"),
    };
}
