using System.Diagnostics;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Utilities;

internal static class ProcessHelper
{
    /// <summary>
    /// Starts the file with the arguments in the working directory; false (logged) when it cannot be started.
    /// </summary>
    public static bool LaunchProcess(ILogger logger, string file, string arguments, string workingDirectory, out int processId)
    {
        processId = 0;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false });
            if (process == null)
                return false;

            processId = process.Id;
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to start {File}", file);
            return false;
        }
    }

    /// <summary>
    /// Processes running the executable. On Linux a script runs under its interpreter, so the first two entries of the
    /// command line count as well.
    /// </summary>
    public static bool IsProcessRunning(FileReference executable, out List<Process> processes)
    {
        processes = Process.GetProcesses().Where(process => IsRunning(process, executable)).ToList();
        return processes.Count > 0;
    }

    public static async Task WaitForProcessExitAsync(ILogger logger, int processId, CancellationToken cancellationToken)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            logger.LogInformation("Process {ProcessId} is not running", processId);
            return;
        }

        using (process)
        {
            logger.LogInformation("Waiting for process {ProcessId} to exit", processId);
            await process.WaitForExitAsync(cancellationToken);
        }
    }

    private static bool IsRunning(Process process, FileReference executable)
    {
        try
        {
            if (process.MainModule?.FileName is { } path && new FileReference(path) == executable)
                return true;

            return OperatingSystem.IsLinux()
                && File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0').Take(2).Any(argument => argument.Length > 0 && new FileReference(argument) == executable);
        }
        catch (Exception)
        {
            // A process that has exited or that we may not inspect is not ours.
            return false;
        }
    }
}
