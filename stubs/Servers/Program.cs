// Stand-in for the three servers the JALTENIA update service calls: the update server (GUS), its chunk storage
// and the user account server (UAC). Starts one web application per server on loopback, all serving data from
// the data folder. Settings (command line `--Key=value` or environment): GusUrl, StorageUrl, UacUrl, DataDir, RunDir.
using System.Text.Json.Serialization;
using StubServers;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
var gusUrl = config["GusUrl"] ?? "http://127.0.0.1:5301";
var storageUrl = config["StorageUrl"] ?? "http://127.0.0.1:5302";
var uacUrl = config["UacUrl"] ?? "http://127.0.0.1:5303";
var dataDir = Path.GetFullPath(config["DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
var runDir = Path.GetFullPath(config["RunDir"]
    ?? Path.Combine(Path.GetTempPath(), $"StubServers-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}"));
Directory.CreateDirectory(runDir);

var catalog = Catalog.Load(dataDir);
var uac = new UacServer(dataDir);

var gusApp = CreateApp("GUS", gusUrl);
GusServer.Map(gusApp, catalog, runDir, new McpServerProfile
{
    Id = catalog.Data.Server.Id,
    Name = catalog.Data.Server.Name,
    ServerUri = WithSlash(gusUrl),
    AuthenticationUri = WithSlash(uacUrl),
    StorageUri = WithSlash(storageUrl),
});
var storageApp = CreateApp("Storage", storageUrl);
StorageServer.Map(storageApp, catalog);
var uacApp = CreateApp("UAC", uacUrl);
uac.Map(uacApp);

WebApplication[] apps = [gusApp, storageApp, uacApp];
await Task.WhenAll(apps.Select(a => a.StartAsync()));
gusApp.Logger.LogInformation("Data {DataDir}: {Products} products, {Chunks} chunks, {Users} users; run folder {RunDir}",
    dataDir, catalog.Data.Products.Count, catalog.ChunkCount, uac.UserCount, runDir);
gusApp.Logger.LogInformation("Update server (GUS) listening on {Url}", gusUrl);
gusApp.Logger.LogInformation("Chunk storage listening on {Url}", storageUrl);
gusApp.Logger.LogInformation("Account server (UAC) listening on {Url}", uacUrl);
await Task.WhenAll(apps.Select(a => a.WaitForShutdownAsync()));

WebApplication CreateApp(string name, string url)
{
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ApplicationName = typeof(Catalog).Assembly.GetName().Name,
        ContentRootPath = AppContext.BaseDirectory,
    });
    builder.WebHost.UseUrls(url);
    builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
    builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
    var app = builder.Build();
    var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(name);
    app.Use(async (context, next) =>
    {
        await next();
        logger.LogInformation("{Method} {Path}{Query} -> {Status}",
            context.Request.Method, context.Request.Path, context.Request.QueryString, context.Response.StatusCode);
    });
    return app;
}

static Uri WithSlash(string url) => new(url.TrimEnd('/') + "/");
