using System.Diagnostics;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Runs a manifest's scripts: PowerShell on Windows, /bin/sh elsewhere, in the given folder, with the script context as
/// environment variables.
/// </summary>
internal static class ScriptRunner
{
    /// <summary>
    /// The context: INSTALLATION_DIR, and each variable of the branch's script mapping set to the stored value of the
    /// persistency id it names.
    /// </summary>
    public static async Task<Dictionary<string, string>> BuildScriptContextAsync(ILogger logger, IGusHttpClient gusHttpClient,
        Dictionary<string, string> persistency, DirectoryReference installationDirectory, Guid branchId, CancellationToken cancellationToken)
    {
        var context = new Dictionary<string, string> { ["INSTALLATION_DIR"] = installationDirectory.FullName };

        Dictionary<string, string>? mapping = null;
        try
        {
            mapping = await gusHttpClient.GetBranchScriptMappingAsync(branchId, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to fetch the script mapping of branch {BranchId}", branchId);
        }

        foreach (var (variable, persistenceId) in mapping ?? [])
        {
            if (persistency.TryGetValue(persistenceId, out var value))
                context[variable] = value;
            else
                logger.LogWarning("Script variable {Variable} has no stored value for {PersistenceId}", variable, persistenceId);
        }

        return context;
    }

    /// <summary>
    /// True when the script of that type succeeded or there is none; false on a non-zero exit or when it cannot run.
    /// </summary>
    public static async Task<bool> ExecuteScriptAsync(Dictionary<ScriptType, Script> scripts, ScriptType type, DirectoryReference workingDirectory,
        ILogger logger, Dictionary<string, string> context, CancellationToken cancellationToken)
    {
        if (!scripts.TryGetValue(type, out var script) || string.IsNullOrWhiteSpace(script.Content))
        {
            logger.LogInformation("No {ScriptType} script to run", type);
            return true;
        }

        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("powershell.exe") { ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script.Content } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", script.Content } };
        startInfo.WorkingDirectory = workingDirectory.FullName;
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        foreach (var (name, value) in context)
            startInfo.Environment[name] = value;

        try
        {
            logger.LogInformation("Running {ScriptType} script in {Directory}", type, workingDirectory);
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            logger.LogInformation("{ScriptType} script exited with {ExitCode}: {Output} {Error}", type, process.ExitCode, await output, await error);
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Failed to run {ScriptType} script", type);
            return false;
        }
    }
}
