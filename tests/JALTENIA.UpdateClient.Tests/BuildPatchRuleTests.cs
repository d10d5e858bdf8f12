/*
 * Runs BuildPatchService in delta Update mode over a temporary install folder and feeds it chunks
 * from an in-memory IBuildPatchSource that logs every hash it is asked for. Entry cuts content
 * into 1 KB chunks and stores each one AES-CBC encrypted with its IV in front. It records in the
 * manifest entry each chunk's SHA-1 hash of the plain bytes, the Adler checksum of the stored
 * bytes, and its offset and length. RunAsync wraps the entry in a manifest carrying the same key.
 * The tests then compare the files on disk and the request log: only changed chunks are fetched,
 * deleted or out-of-folder entries are not fetched, and a chunk that fails either check throws
 * InvalidDataException without being written over an existing file.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.Extensions.Logging.Abstractions;
using static JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS.PublicManifestDto;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// The rules a patch run rests on, through BuildPatchService with chunks of the test's own in the stored format. The
/// stand-in's lib/data.txt changes only its middle 1 KB chunk from 1.0.0 to 1.1.0.
/// </summary>
public sealed class BuildPatchRuleTests : IDisposable
{
    /// <summary>
    /// SHA-256 yields 32 bytes, a valid AES-256 key. Encrypt uses it and RunAsync puts the same key
    /// in the manifest, so the service can decrypt what this class stores.
    /// </summary>
    private static readonly byte[] s_key = SHA256.HashData("klíč"u8);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaltenia-patch-").FullName;
    /// <summary>
    /// Entry fills this source and the service reads from it; its Requested log is what the tests
    /// assert on.
    /// </summary>
    private readonly ChunkSource _source = new();

    private string Target => Path.Combine(_root, "inst");

    [Fact]
    public async Task Delta_FetchesAndWritesOnlyTheChangedChunks()
    {
        // The old file must exist for the delta run to have local content to compare against; only
        // Chunks[1] differs between the two versions.
        WriteTarget("lib/data.txt", DataTxt("1.0.0"));
        var file = Entry("lib/data.txt", DataTxt("1.1.0"));

        Assert.True(await RunAsync(file));

        Assert.Equal(DataTxt("1.1.0"), File.ReadAllBytes(Path.Combine(Target, "lib/data.txt")));
        // The log must hold exactly one hash. A fetch of an unchanged chunk, or a second fetch of
        // the changed one, fails this assertion.
        Assert.Equal([file.Chunks[1].Hash], _source.Requested);
    }

    [Fact]
    public async Task DeletedFile_AlreadyGone_IsNotDownloaded()
    {
        // Entry still stores the chunks in the source, so an empty log shows the service chose not
        // to fetch, not that nothing was there to fetch.
        var file = Entry("obsolete.txt", "zastaralé"u8.ToArray());
        file.IsDeleted = true;

        Assert.True(await RunAsync(file));

        Assert.False(File.Exists(Path.Combine(Target, "obsolete.txt")));
        Assert.Empty(_source.Requested);
    }

    [Theory]
    [InlineData(true, true)] // the stored bytes do not match the checksum
    [InlineData(false, true)] // the stored bytes pass the checksum but hold other content than the hash names
    [InlineData(true, false)] // a missing file, downloaded whole
    public async Task WrongChunk_IsNotWritten_AndFailsThePatch(bool wrongChecksum, bool existing)
    {
        if (existing)
        {
            WriteTarget("lib/data.txt", DataTxt("1.0.0"));
        }
        var file = Entry("lib/data.txt", DataTxt("1.1.0"));
        var chunk = file.Chunks[1];
        if (wrongChecksum)
        {
            // Raising the expected checksum makes the stored bytes fail the Adler check while the
            // hash still names the right content.
            chunk.Checksum++;
        }
        else
        {
            // Same-length 'x' bytes with a checksum recomputed over them pass the checksum, so
            // only hashing the decrypted bytes against chunk.Hash can catch them.
            _source.Chunks[chunk.Hash] = Encrypt(Enumerable.Repeat((byte)'x', (int)chunk.Length).ToArray());
            chunk.Checksum = CryptoHelper.AdlerHash(_source.Chunks[chunk.Hash]);
        }

        // A bad chunk must surface as an exception, not as a false return.
        await Assert.ThrowsAsync<InvalidDataException>(() => RunAsync(file));

        // With an old file present, its bytes must be unchanged, which shows the bad chunk never
        // reached disk; the missing-file case checks no leftover.
        if (existing)
        {
            Assert.Equal(DataTxt("1.0.0"), File.ReadAllBytes(Path.Combine(Target, "lib/data.txt")));
        }
    }

    [Theory]
    [InlineData("../outside.txt", false)]
    [InlineData("../inst-sibling/outside.txt", false)]
    [InlineData("{root}/outside.txt", false)]
    [InlineData("../outside.txt", true)]
    public async Task PathLeadingOutsideTheFolder_IsSkipped(string fileName, bool isDeleted)
    {
        // "{root}" turns into an absolute path under the temp root but outside inst. The
        // "inst-sibling" case is a folder whose name merely starts with "inst".
        fileName = fileName.Replace("{root}", _root);
        var outside = Path.GetFullPath(Path.Combine(Target, fileName));
        Directory.CreateDirectory(Path.GetDirectoryName(outside)!);
        // A known file outside the folder shows any write or delete by the run.
        File.WriteAllText(outside, "původní");
        var file = Entry(fileName, "podvržený obsah"u8.ToArray());
        file.IsDeleted = isDeleted;

        // The run reports success: the outside entry is skipped, not treated as a failure.
        Assert.True(await RunAsync(file));

        Assert.Equal("původní", File.ReadAllText(outside));
        Assert.Empty(_source.Requested);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private static byte[] DataTxt(string version) =>
        File.ReadAllBytes(Path.Combine(ProgramProcess.RepoRoot, "stubs/Servers/data/content/editor/stable", version, "lib/data.txt"));

    private void WriteTarget(string name, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Target, name))!);
        File.WriteAllBytes(Path.Combine(Target, name), content);
    }

    private Task<bool> RunAsync(FileEntry file)
    {
        var manifest = new PublicManifestDto { DepotId = Guid.NewGuid(), EncryptionKey = s_key, IsDelta = true, Files = [file] };
        // A fresh service per run over the inst folder; the result is DownloadManifest's bool.
        return new BuildPatchService(NullLogger.Instance, BuildPatchServiceMode.Update, new DirectoryReference(Target), true, manifest, _source)
            .DownloadManifest(CancellationToken.None);
    }

    /// <summary>
    /// A manifest entry of the content cut into 1 KB chunks, each stored in the source.
    /// </summary>
    private FileEntry Entry(string name, byte[] content)
    {
        var file = new FileEntry { FileName = name, FileHash = Convert.ToHexStringLower(SHA1.HashData(content)), FileSize = (ulong)content.Length };
        // For example, 2500 bytes give chunks at offsets 0, 1024 and 2048 with lengths 1024, 1024
        // and 452.
        for (var offset = 0; offset < content.Length; offset += 1024)
        {
            var plain = content[offset..Math.Min(offset + 1024, content.Length)];
            var hash = Convert.ToHexStringLower(SHA1.HashData(plain));
            // Identical plain chunks share a hash key, so the dictionary keeps only the last
            // encrypted copy.
            _source.Chunks[hash] = Encrypt(plain);
            // Checksum covers the stored encrypted bytes, while Hash covers the plain bytes.
            file.Chunks.Add(new ChunkData { Hash = hash, Checksum = CryptoHelper.AdlerHash(_source.Chunks[hash]), Offset = (ulong)offset, Length = (uint)plain.Length });
        }

        return file;
    }

    private static byte[] Encrypt(byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = s_key;
        // Aes.Create makes a random IV each time. It is written as the first 16 bytes ahead of the
        // PKCS7-padded ciphertext, so equal plaintexts stored twice differ in bytes and checksum.
        return [.. aes.IV, .. aes.EncryptCbc(plain, aes.IV, PaddingMode.PKCS7)];
    }

    private sealed class ChunkSource : IBuildPatchSource
    {
        public Dictionary<string, byte[]> Chunks { get; } = [];
        public ConcurrentQueue<string> Requested { get; } = new();

        public Task<BuildPatchFetchResult> GetChunkAsync(string depot, string chunkHash, CancellationToken cancellationToken)
        {
            // Logged before the lookup, so requests for unknown hashes are counted too.
            Requested.Enqueue(chunkHash);
            // An unknown hash answers NotFound with empty data instead of throwing.
            return Task.FromResult(Chunks.TryGetValue(chunkHash, out var data)
                ? new BuildPatchFetchResult(true, data, HttpStatusCode.OK)
                : new BuildPatchFetchResult(false, [], HttpStatusCode.NotFound));
        }
    }
}
