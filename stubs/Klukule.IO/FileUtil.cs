// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Klukule.IO;

public static class FileUtil
{
    /// <summary>
    /// The processes holding <paramref name="path"/> open or, for a folder, any file below it. Windows asks the Restart
    /// Manager; elsewhere the open-file links under /proc/&lt;pid&gt;/fd are read (processes that cannot be read are skipped).
    /// </summary>
    public static List<Process> WhoIsLocking(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath) ?? "";
        if (fullPath.Length > root.Length)
            fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WhoIsLockingWindows(fullPath) : WhoIsLockingProc(fullPath);
    }

    private static List<Process> WhoIsLockingProc(string fullPath)
    {
        var result = new List<Process>();
        if (!Directory.Exists("/proc"))
            return result;

        var isDirectory = Directory.Exists(fullPath);
        var below = fullPath.EndsWith("/", StringComparison.Ordinal) ? fullPath : fullPath + "/";
        foreach (var processDir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(processDir), out var pid))
                continue;
            try
            {
                var holds = Directory.EnumerateFileSystemEntries(Path.Combine(processDir, "fd"))
                    .Select(ReadLink)
                    .Any(target => target != null && (target == fullPath || isDirectory && target.StartsWith(below, StringComparison.Ordinal)));
                if (holds)
                    result.Add(Process.GetProcessById(pid));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // Gone, or not ours to read.
            }
        }
        return result;
    }

    private static string? ReadLink(string link)
    {
        var buffer = new byte[4096];
        var length = (long)readlink(link, buffer, (IntPtr)buffer.Length);
        return length <= 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr readlink(string path, byte[] buffer, IntPtr bufferSize);

    private static List<Process> WhoIsLockingWindows(string fullPath)
    {
        var files = Directory.Exists(fullPath)
            ? Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories).ToArray()
            : new[] { fullPath };
        var result = new List<Process>();
        if (files.Length == 0)
            return result;

        var sessionKey = new StringBuilder(CchRmSessionKey + 1);
        var error = RmStartSession(out var session, 0, sessionKey);
        if (error != 0)
            throw new InvalidOperationException($"RmStartSession failed ({error})");
        try
        {
            error = RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null);
            if (error != 0)
                throw new InvalidOperationException($"RmRegisterResources failed ({error})");

            RmProcessInfo[] infos;
            uint count = 0;
            while (true)
            {
                uint rebootReasons = 0;
                infos = new RmProcessInfo[count];
                error = RmGetList(session, out var needed, ref count, infos, ref rebootReasons);
                if (error == 0)
                    break;
                if (error != ErrorMoreData)
                    throw new InvalidOperationException($"RmGetList failed ({error})");
                count = needed;
            }

            for (var i = 0; i < count; i++)
            {
                try
                {
                    result.Add(Process.GetProcessById(infos[i].Process.ProcessId));
                }
                catch (ArgumentException)
                {
                    // Exited meanwhile.
                }
            }
        }
        finally
        {
            RmEndSession(session);
        }
        return result;
    }

    private const int CchRmSessionKey = 32;
    private const int CchRmMaxAppName = 255;
    private const int CchRmMaxSvcName = 63;
    private const int ErrorMoreData = 234;

    [StructLayout(LayoutKind.Sequential)]
    private struct RmUniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
        public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
        public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TsSessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint sessionHandle, uint fileCount, string[] fileNames, uint applicationCount,
        RmUniqueProcess[]? applications, uint serviceCount, string[]? serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint sessionHandle, out uint processInfoNeeded, ref uint processInfoCount,
        [In, Out] RmProcessInfo[] affectedApps, ref uint rebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sessionHandle);
}
