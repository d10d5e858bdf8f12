/*
 * Calls the service's utility classes directly. It decrypts a chunk stored as IV followed by
 * AES-CBC ciphertext, checks two checksum values, and tests StringViewMap's prefix mapping,
 * including exclusion, case comparison and ".." segments.
 */
using System.Security.Cryptography;
using System.Text;
using JALTENIA.UpdateClient.Service.Utilities;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// Rules the service's jobs rest on, through its own classes.
/// </summary>
public class UtilityRuleTests
{
    [Fact]
    public void CryptoHelper_ReadsAChunkInTheStoredFormat()
    {
        // 3005 bytes, which is 187 full 16-byte blocks plus 13 bytes, so the padding is exercised.
        var plain = Encoding.UTF8.GetBytes(new string('x', 3000) + "konec");
        using var aes = Aes.Create();
        aes.KeySize = 256;
        // The stored layout is the 16-byte IV followed by the ciphertext; SymmetricDecrypt is
        // expected to split the two.
        var stored = aes.IV.Concat(aes.EncryptCbc(plain, aes.IV, PaddingMode.PKCS7)).ToArray();

        Assert.Equal(plain, CryptoHelper.SymmetricDecrypt(stored, aes.Key));
        Assert.Equal(0x11E60398u, CryptoHelper.AdlerHash(Encoding.ASCII.GetBytes("Wikipedia")));
        // Empty input gives 1, the sum's starting value.
        Assert.Equal(1u, CryptoHelper.AdlerHash([]));
    }

    [Fact]
    public void ViewMap_MapsBelowPrefixesAndTheLastMatchingEntryDecides()
    {
        var map = new StringViewMap();
        map.Entries.Add(new StringViewMapEntry(true, "Logs/...", "/data/Logs/..."));
        map.Entries.Add(new StringViewMapEntry(true, "Leases/...", "/data/Leases/..."));
        map.Entries.Add(new StringViewMapEntry(false, "Logs/private/...", ""));

        // The excluding entry adds no root, and the trailing "..." is dropped from each root.
        Assert.Equal(["Logs/", "Leases/"], map.GetRootPaths(StringComparison.Ordinal));
        Assert.True(map.TryMapFile("Logs/a/b.log", StringComparison.Ordinal, out var mapped));
        Assert.Equal("/data/Logs/a/b.log", mapped);
        // The comparison decides the prefix match; the target keeps its own casing and the input's
        // remainder.
        Assert.True(map.TryMapFile("leases/x.log", StringComparison.OrdinalIgnoreCase, out mapped));
        Assert.Equal("/data/Leases/x.log", mapped);

        Assert.False(map.TryMapFile("leases/x.log", StringComparison.Ordinal, out _));
        // The exclusion, added after "Logs/...", is the last match, so it wins.
        Assert.False(map.TryMapFile("Logs/private/secret.log", StringComparison.Ordinal, out _));
        Assert.False(map.TryMapFile("Other/x.log", StringComparison.Ordinal, out _));
        // A ".." segment is refused even below a mapped prefix.
        Assert.False(map.TryMapFile("Logs/../../etc/passwd", StringComparison.Ordinal, out _));
    }
}
