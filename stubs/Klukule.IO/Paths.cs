// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Klukule.IO;

internal static class PathRules
{
    /// <summary>Paths compare ignoring case on Windows and ordinally elsewhere.</summary>
    public static readonly StringComparer Comparer =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>Joins parts below a folder; '/' and '\\' inside a part both separate folders.</summary>
    public static string Combine(string baseDir, string[] parts)
    {
        var result = baseDir;
        foreach (var part in parts)
            result = Path.Combine(result, part.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
        return result;
    }
}

/// <summary>An absolute folder path with value equality.</summary>
public sealed class DirectoryReference : IEquatable<DirectoryReference>
{
    public DirectoryReference(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath) ?? "";
        if (fullPath.Length > root.Length)
            fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        FullName = fullPath;
    }

    public string FullName { get; }

    public DirectoryReference? ParentDirectory
    {
        get
        {
            var parent = Path.GetDirectoryName(FullName);
            return string.IsNullOrEmpty(parent) ? null : new DirectoryReference(parent);
        }
    }

    public DirectoryInfo Directory => new(FullName);

    public static DirectoryReference FromString(string path) => new(path);

    public static DirectoryReference Combine(DirectoryReference dir, params string[] parts) => new(PathRules.Combine(dir.FullName, parts));

    public static bool Exists(DirectoryReference dir) => System.IO.Directory.Exists(dir.FullName);

    public static void CreateDirectory(DirectoryReference dir) => System.IO.Directory.CreateDirectory(dir.FullName);

    /// <summary>True when a temporary file can be created and deleted in the folder.</summary>
    public static bool HasWriteAccess(DirectoryReference dir)
    {
        var probe = Path.Combine(dir.FullName, $".write-test-{Guid.NewGuid():n}.tmp");
        try
        {
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool HasWriteAccess() => HasWriteAccess(this);

    public static DirectoryReference? GetSpecialFolder(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        return string.IsNullOrEmpty(path) ? null : new DirectoryReference(path);
    }

    public static IEnumerable<DirectoryReference> EnumerateDirectories(DirectoryReference dir, string pattern = "*", SearchOption option = SearchOption.TopDirectoryOnly)
        => System.IO.Directory.EnumerateDirectories(dir.FullName, pattern, option).Select(x => new DirectoryReference(x));

    public static IEnumerable<FileReference> EnumerateFiles(DirectoryReference dir, string pattern = "*", SearchOption option = SearchOption.TopDirectoryOnly)
        => System.IO.Directory.EnumerateFiles(dir.FullName, pattern, option).Select(x => new FileReference(x));

    public static void Delete(DirectoryReference dir, bool recursive) => System.IO.Directory.Delete(dir.FullName, recursive);

    public string GetDirectoryName() => Path.GetFileName(FullName);

    public string ToNormalizedPath() => FullName.Replace(Path.DirectorySeparatorChar, '/');

    public override string ToString() => FullName;

    public bool Equals(DirectoryReference? other) => other is not null && PathRules.Comparer.Equals(FullName, other.FullName);

    public override bool Equals(object? obj) => obj is DirectoryReference other && Equals(other);

    public override int GetHashCode() => PathRules.Comparer.GetHashCode(FullName);

    public static bool operator ==(DirectoryReference? a, DirectoryReference? b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(DirectoryReference? a, DirectoryReference? b) => !(a == b);
}

/// <summary>An absolute file path with value equality.</summary>
public sealed class FileReference : IEquatable<FileReference>
{
    private static readonly Encoding s_utf8NoBom = new UTF8Encoding(false);

    public FileReference(string path)
    {
        FullName = Path.GetFullPath(path);
    }

    public string FullName { get; }

    public DirectoryReference Directory => new(Path.GetDirectoryName(FullName)!);

    public static bool Exists(FileReference file) => File.Exists(file.FullName);

    public bool Exists() => Exists(this);

    public static async Task WriteAllTextAsync(FileReference file, string text, CancellationToken cancellationToken = default)
    {
        var bytes = s_utf8NoBom.GetBytes(text);
        using var stream = new FileStream(file.FullName, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, true);
        await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<byte[]> ReadAllBytesAsync(FileReference file, CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory, 81920, cancellationToken).ConfigureAwait(false);
        return memory.ToArray();
    }

    public static FileReference Combine(DirectoryReference dir, params string[] parts) => new(PathRules.Combine(dir.FullName, parts));

    public FileReference ChangeExtension(string extension) => new(Path.ChangeExtension(FullName, extension));

    public static void Move(FileReference from, FileReference to, bool overwrite = false)
    {
        if (from == to)
            return;
        if (overwrite && File.Exists(from.FullName) && File.Exists(to.FullName))
            File.Delete(to.FullName);
        File.Move(from.FullName, to.FullName);
    }

    public static FileStream Open(FileReference file, FileMode mode, FileAccess access, FileShare share = FileShare.Read)
        => new(file.FullName, mode, access, share);

    public static void Delete(FileReference file) => File.Delete(file.FullName);

    public string GetFileName() => Path.GetFileName(FullName);

    public override string ToString() => FullName;

    public bool Equals(FileReference? other) => other is not null && PathRules.Comparer.Equals(FullName, other.FullName);

    public override bool Equals(object? obj) => obj is FileReference other && Equals(other);

    public override int GetHashCode() => PathRules.Comparer.GetHashCode(FullName);

    public static bool operator ==(FileReference? a, FileReference? b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(FileReference? a, FileReference? b) => !(a == b);
}
