using System.Security.Cryptography;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// The chunk format: stored bytes are the 16-byte IV followed by AES-256-CBC (PKCS7) ciphertext, and the manifest's
/// checksum is the Adler-32 of the stored bytes.
/// </summary>
internal static class CryptoHelper
{
    public static uint AdlerHash(byte[] data)
    {
        const uint modulus = 65521;
        uint a = 1, b = 0;
        foreach (var value in data)
        {
            a = (a + value) % modulus;
            b = (b + a) % modulus;
        }

        return (b << 16) | a;
    }

    public static byte[] SymmetricDecrypt(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7);
    }
}
