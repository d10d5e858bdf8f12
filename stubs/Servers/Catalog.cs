// Stand-in for the update server's product database and content depots: reads data/catalog.json and the
// version content folders, cuts every file into fixed-size chunks and keeps each chunk as the storage server
// serves it (16-byte IV + AES-256-CBC/PKCS7 ciphertext under the branch key).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StubServers;

public sealed class CatalogFile
{
    public ServerInfo Server { get; set; } = new();
    public int ChunkSize { get; set; }
    public List<CatalogProduct> Products { get; set; } = [];
}

public sealed class ServerInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class CatalogProduct
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string Suite { get; set; } = "";
    public string ProductExecutable { get; set; } = "";
    public string ProductIcon { get; set; } = "";
    public string ProductAuthor { get; set; } = "";
    public bool RequiresAdministrator { get; set; }
    public bool IsService { get; set; }
    public int ShortcutIconIndex { get; set; }
    public string GlobalLaunchArguments { get; set; } = "";
    public string ProductPermission { get; set; } = "";
    public string DefaultInstallationPath { get; set; } = "";
    public List<CatalogBranch> Branches { get; set; } = [];
}

public sealed class CatalogBranch
{
    public Guid BranchId { get; set; }
    public string BranchName { get; set; } = "";
    public string BranchPermission { get; set; } = "";
    public Guid DepotId { get; set; }
    public byte[] EncryptionKey { get; set; } = [];
    public Dictionary<string, string> ScriptMappings { get; set; } = [];
    public List<BranchWizardFileDto> Wizard { get; set; } = [];
    public List<CatalogVersion> Versions { get; set; } = [];
}

public sealed class CatalogVersion
{
    public Guid VersionId { get; set; }
    public string VersionName { get; set; } = "";
    /// <summary>Content folder, relative to the data folder.</summary>
    public string Content { get; set; } = "";
    /// <summary>Folder of `&lt;ScriptType&gt;.sh` files, relative to the data folder.</summary>
    public string Scripts { get; set; } = "";
    public List<string> Notes { get; set; } = [];

    /// <summary>Every file of the content folder with its chunks, computed at load.</summary>
    [JsonIgnore]
    public List<PublicManifestDto.FileEntry> Files { get; set; } = [];
}

public sealed class Catalog
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<(Guid Depot, string Hash), byte[]> _storedChunks = [];

    private Catalog(string dataDir, CatalogFile data)
    {
        DataDir = dataDir;
        Data = data;
    }

    public string DataDir { get; }
    public CatalogFile Data { get; }
    public int ChunkCount => _storedChunks.Count;

    public static Catalog Load(string dataDir)
    {
        var data = JsonSerializer.Deserialize<CatalogFile>(File.ReadAllBytes(Path.Combine(dataDir, "catalog.json")), JsonOptions)!;
        var catalog = new Catalog(dataDir, data);
        foreach (var branch in data.Products.SelectMany(p => p.Branches))
        {
            foreach (var version in branch.Versions)
            {
                version.Files = catalog.IndexContent(branch, Path.Combine(dataDir, version.Content));
            }
        }

        return catalog;
    }

    /// <summary>Every product of the data with its branches, versions (the last one latest) and wizards.</summary>
    public ProductListingDto GetProductListing()
    {
        var listing = new ProductListingDto();
        foreach (var product in Data.Products)
        {
            var branches = product.Branches.Select(b => new BranchEntryDto
            {
                BranchId = b.BranchId,
                BranchName = b.BranchName,
                BranchPermission = b.BranchPermission,
                Wizard = b.Wizard,
                Versions = b.Versions.Select(v => new VersionEntryDto
                {
                    VersionId = v.VersionId,
                    VersionName = v.VersionName,
                    IsLatest = v == b.Versions[^1],
                }).ToList(),
            }).ToList();

            listing.Products.Add(new ProductEntryDto
            {
                ProductId = product.ProductId,
                ProductName = product.ProductName,
                ProductExecutable = product.ProductExecutable,
                ProductIcon = product.ProductIcon,
                ProductAuthor = product.ProductAuthor,
                RequiresAdministrator = product.RequiresAdministrator,
                IsService = product.IsService,
                ShortcutIconIndex = product.ShortcutIconIndex,
                GlobalLaunchArguments = product.GlobalLaunchArguments,
                Suite = product.Suite,
                ProductPermission = product.ProductPermission,
                DefaultInstallationPath = product.DefaultInstallationPath,
                Branches = branches,
            });
        }

        return listing;
    }

    public CatalogBranch? FindBranch(string? branchId)
    {
        return Guid.TryParse(branchId, out var id)
            ? Data.Products.SelectMany(p => p.Branches).FirstOrDefault(b => b.BranchId == id)
            : null;
    }

    public static int IndexOfVersion(CatalogBranch branch, string? versionName)
    {
        return branch.Versions.FindIndex(v => v.VersionName == versionName);
    }

    /// <summary>
    /// The manifest of <paramref name="target"/>: every file, or with <paramref name="current"/> only the files added or
    /// changed since it plus deleted entries for the files gone since it.
    /// </summary>
    public PublicManifestDto BuildManifest(CatalogBranch branch, CatalogVersion? current, CatalogVersion target)
    {
        var files = target.Files;
        if (current != null)
        {
            var previous = current.Files.ToDictionary(f => f.FileName);
            var targetNames = target.Files.Select(f => f.FileName).ToHashSet();
            files =
            [
                .. target.Files.Where(f => !previous.TryGetValue(f.FileName, out var old) || old.FileHash != f.FileHash),
                .. current.Files.Where(f => !targetNames.Contains(f.FileName)).Select(f => new PublicManifestDto.FileEntry
                {
                    FileName = f.FileName,
                    FileNameHash = f.FileNameHash,
                    IsDeleted = true,
                }),
            ];
        }

        return new PublicManifestDto
        {
            ManifestId = Guid.NewGuid(),
            DepotId = branch.DepotId,
            EncryptionKey = branch.EncryptionKey,
            IsDelta = current != null,
            CreationTime = DateTimeOffset.UtcNow,
            Files = files,
            Scripts = GetScripts(branch, target,
                ScriptType.PreInstall, ScriptType.PostInstall, ScriptType.PreUpdate, ScriptType.PostUpdate, ScriptType.PreRepair, ScriptType.PostRepair),
        };
    }

    /// <summary>The version's scripts of the given types that exist as `&lt;ScriptType&gt;.sh` in its scripts folder.</summary>
    public Dictionary<ScriptType, Script> GetScripts(CatalogBranch branch, CatalogVersion version, params ScriptType[] types)
    {
        var scripts = new Dictionary<ScriptType, Script>();
        foreach (var type in types)
        {
            var file = Path.Combine(DataDir, version.Scripts, $"{type}.sh");
            if (File.Exists(file))
            {
                scripts[type] = new Script
                {
                    ScriptId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"{version.VersionId}/{type}"))[..16]),
                    Type = type,
                    BranchId = branch.BranchId,
                    VersionId = version.VersionId,
                    Content = File.ReadAllText(file),
                };
            }
        }

        return scripts;
    }

    public byte[]? GetStoredChunk(Guid depot, string hash)
    {
        return _storedChunks.GetValueOrDefault((depot, hash.ToLowerInvariant()));
    }

    private List<PublicManifestDto.FileEntry> IndexContent(CatalogBranch branch, string contentDir)
    {
        var files = new List<PublicManifestDto.FileEntry>();
        var paths = Directory.EnumerateFiles(contentDir, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(contentDir, p).Replace('\\', '/'))
            .Order(StringComparer.Ordinal);
        foreach (var name in paths)
        {
            var bytes = File.ReadAllBytes(Path.Combine(contentDir, name));
            var entry = new PublicManifestDto.FileEntry
            {
                FileName = name,
                FileNameHash = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(name))),
                FileHash = Convert.ToHexStringLower(SHA1.HashData(bytes)),
                FileSize = (ulong)bytes.Length,
            };
            for (var offset = 0; offset < bytes.Length; offset += Data.ChunkSize)
            {
                var plain = bytes.AsSpan(offset, Math.Min(Data.ChunkSize, bytes.Length - offset));
                var hash = Convert.ToHexStringLower(SHA1.HashData(plain));
                if (!_storedChunks.TryGetValue((branch.DepotId, hash), out var stored))
                {
                    stored = EncryptChunk(plain, branch.EncryptionKey, hash);
                    _storedChunks[(branch.DepotId, hash)] = stored;
                }

                entry.Chunks.Add(new PublicManifestDto.ChunkData
                {
                    Hash = hash,
                    Checksum = Adler32(stored),
                    Offset = (ulong)offset,
                    Length = (uint)plain.Length,
                });
            }

            files.Add(entry);
        }

        return files;
    }

    /// <summary>IV (first 16 bytes of SHA-256(key + hash)) followed by the AES-256-CBC/PKCS7 ciphertext.</summary>
    private static byte[] EncryptChunk(ReadOnlySpan<byte> plain, byte[] key, string hash)
    {
        var iv = SHA256.HashData([.. key, .. Encoding.ASCII.GetBytes(hash)])[..16];
        using var aes = Aes.Create();
        aes.Key = key;
        return [.. iv, .. aes.EncryptCbc(plain, iv, PaddingMode.PKCS7)];
    }

    private static uint Adler32(byte[] data)
    {
        uint a = 1, b = 0;
        foreach (var value in data)
        {
            a = (a + value) % 65521;
            b = (b + a) % 65521;
        }

        return (b << 16) | a;
    }
}
