// Stand-in for the update server (GUS): product listing, manifests, scripts, change notes, version checks,
// update-client packages, telemetry and log uploads, and the server list of the V1 migration, all from the
// data folder; telemetry and uploads are recorded in the run folder.
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace StubServers;

public static class GusServer
{
    private static readonly Lock s_telemetryLock = new();

    public static void Map(WebApplication app, Catalog catalog, string runDir, McpServerProfile self)
    {
        app.MapGet("api/v1/status/buildInfo", BuildInfoOfThisProgram.Get);

        app.MapGet("api/v2/Agent/Product/List", catalog.GetProductListing);

        app.MapPost("api/v1/Agent/BuildManifest", (BuildManifestRequest request) =>
        {
            var branch = catalog.FindBranch(request.Branch);
            if (branch == null)
            {
                return Results.NotFound();
            }

            var target = branch.Versions.FirstOrDefault(v => v.VersionName == request.TargetVersion);
            var current = string.IsNullOrEmpty(request.CurrentVersion)
                ? null
                : branch.Versions.FirstOrDefault(v => v.VersionName == request.CurrentVersion);
            if (target == null || (current == null && !string.IsNullOrEmpty(request.CurrentVersion)))
            {
                return Results.NotFound();
            }

            return Results.Ok(catalog.BuildManifest(branch, current, target));
        });

        app.MapGet("api/v1/Agent/Branch/{branchId}/ScriptMappings", (string branchId) =>
            catalog.FindBranch(branchId) is { } branch ? Results.Ok(branch.ScriptMappings) : Results.NotFound());

        app.MapGet("api/v1/Agent/UninstallScripts", (string? branchName, string? versionName) =>
        {
            var branch = catalog.FindBranch(branchName);
            var version = branch?.Versions.FirstOrDefault(v => v.VersionName == versionName);
            return version == null
                ? Results.NotFound()
                : Results.Ok(catalog.GetScripts(branch!, version, ScriptType.PreUninstall, ScriptType.PostUninstall));
        });

        app.MapGet("api/v1/Agent/Changelist", (string? branch, string? installed, string? target) =>
        {
            var found = catalog.FindBranch(branch);
            if (found == null)
            {
                return Results.NotFound();
            }

            var installedIndex = string.IsNullOrEmpty(installed) ? -1 : Catalog.IndexOfVersion(found, installed);
            var targetIndex = Catalog.IndexOfVersion(found, target);
            if (targetIndex < 0 || (installedIndex < 0 && !string.IsNullOrEmpty(installed)))
            {
                return Results.NotFound();
            }

            if (targetIndex <= installedIndex)
            {
                return Results.NoContent();
            }

            var text = new StringBuilder();
            foreach (var version in found.Versions[(installedIndex + 1)..(targetIndex + 1)])
            {
                text.AppendLine($"Verze {version.VersionName}");
                version.Notes.ForEach(note => text.AppendLine($"- {note}"));
                text.AppendLine();
            }

            return Results.Text(text.ToString(), "text/plain", Encoding.UTF8);
        });

        app.MapPost("api/v1/Agent/CheckVersion", (AgentCheckVersionRequest request) =>
        {
            var branch = catalog.FindBranch(request.Branch);
            if (branch == null || branch.Versions.Count == 0)
            {
                return Results.NotFound();
            }

            var available = Catalog.IndexOfVersion(branch, request.CurrentVersion) < branch.Versions.Count - 1;
            return Results.Ok(new AgentCheckVersionResponse
            {
                UpdateAvailable = available,
                UpdateVersion = available ? branch.Versions[^1].VersionName : null,
            });
        });

        app.MapGet("api/v1/Agent/LatestVersion", () =>
        {
            var newest = ClientPackages(catalog.DataDir).LastOrDefault();
            return newest == null
                ? Results.NotFound()
                : Results.Ok(new AgentVersionResponse { Version = newest, DownloadPath = $"api/v1/Agent/Download/{newest}" });
        });

        app.MapGet("api/v1/Agent/Download/{version}", (string version) =>
        {
            if (!ClientPackages(catalog.DataDir).Contains(version))
            {
                return Results.NotFound();
            }

            using var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(Path.Combine(catalog.DataDir, "client", version), zip);
            return Results.File(zip.ToArray(), "application/zip", $"JALTENIA.UpdateClient-{version}.zip");
        });

        app.MapPost("api/v1/Agent/Telemetry", async (HttpRequest httpRequest) =>
        {
            DeviceTelemetryRequest? request;
            try
            {
                request = await JsonSerializer.DeserializeAsync<DeviceTelemetryRequest>(httpRequest.Body, Catalog.JsonOptions);
            }
            catch (Exception e) when (e is JsonException or NotSupportedException)
            {
                return Results.BadRequest(e.Message);
            }

            if (request == null || !Enum.IsDefined(request.Event))
            {
                return Results.BadRequest("Neznámá událost");
            }

            var line = JsonSerializer.Serialize(request, Catalog.JsonOptions);
            lock (s_telemetryLock)
            {
                File.AppendAllText(Path.Combine(runDir, "telemetry.jsonl"), line + "\n");
            }

            return Results.Ok();
        });

        app.MapPost("api/v1/Telemetry", async (HttpRequest request) =>
        {
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            var fileName = Path.GetFileName(file?.FileName);
            if (file == null || string.IsNullOrEmpty(fileName))
            {
                return Results.BadRequest("Chybí část file");
            }

            var hwid = Path.GetFileName(request.Query["hwid"].ToString());
            var folder = Path.Combine(runDir, "uploads", string.IsNullOrEmpty(hwid) ? "unknown" : hwid);
            var target = Path.Combine(folder, fileName);
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            if (File.Exists(target) && (await File.ReadAllBytesAsync(target)).AsSpan().SequenceEqual(content.ToArray()))
            {
                return Results.Conflict();
            }

            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(target, content.ToArray());
            return Results.Ok();
        });

        app.MapGet("api/v1/Agent/MCP", () => new[] { self });
    }

    /// <summary>Names of the folders under data/client, oldest first by semantic version.</summary>
    private static List<string> ClientPackages(string dataDir)
    {
        var folder = Path.Combine(dataDir, "client");
        if (!Directory.Exists(folder))
        {
            return [];
        }

        return Directory.EnumerateDirectories(folder)
            .Select(Path.GetFileName)
            .Select(name => (Name: name!, Key: SemVerKey(name!)))
            .OrderBy(p => p.Key.Core)
            .ThenBy(p => p.Key.IsRelease)
            .ThenBy(p => p.Key.PreRelease, StringComparer.Ordinal)
            .Select(p => p.Name)
            .ToList();
    }

    private static (Version Core, bool IsRelease, string PreRelease) SemVerKey(string name)
    {
        var withoutBuild = name.Split('+')[0];
        var dash = withoutBuild.IndexOf('-');
        return dash < 0
            ? (Version.Parse(withoutBuild), true, "")
            : (Version.Parse(withoutBuild[..dash]), false, withoutBuild[(dash + 1)..]);
    }
}

/// <summary>BuildInfo of this program, as both the update server and the account server report it.</summary>
public static class BuildInfoOfThisProgram
{
    public static BuildInfo Get()
    {
        var assembly = typeof(BuildInfoOfThisProgram).Assembly;
        var informational = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .Cast<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "";
        var plus = informational.IndexOf('+');
        return new BuildInfo
        {
            Version = assembly.GetName().Version?.ToString(3) ?? "",
            Revision = plus < 0 ? "" : informational[(plus + 1)..],
            Branch = "stand-in",
            BuildUser = Environment.UserName,
            BuildDate = File.GetLastWriteTimeUtc(assembly.Location).ToString("O"),
        };
    }
}
