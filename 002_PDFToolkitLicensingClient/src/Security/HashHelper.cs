/*
 * Hashing and symmetric-encryption helpers. SHA-256 is computed over UTF-8 text or raw bytes and
 * returned as lowercase hex, and a fingerprint is the hash of components joined with "|". AES
 * encrypts and decrypts UTF-8 strings with a key and IV supplied by the caller.
 */
using System.Security.Cryptography;
using System.Text;

namespace PDFToolkit.Licensing.Client.Security;

public static class HashHelper
{
    public static string ComputeSha256(string input)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    public static string ComputeSha256(byte[] input)
        => Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();

    /// <summary>
    /// Example: ["a","b"] hashes "a|b". The separator is not escaped, so ["a|b"] gives the same
    /// fingerprint.
    /// </summary>
    public static string ComputeFingerprint(string[] components)
        => ComputeSha256(string.Join("|", components));

    /// <summary>
    /// Uses the Aes defaults of CBC mode with PKCS7 padding. The key must be 16, 24 or 32 bytes and
    /// the IV 16 bytes, or the setters throw.
    /// </summary>
    public static byte[] AesEncrypt(string plainText, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        using var enc = aes.CreateEncryptor();
        var data = Encoding.UTF8.GetBytes(plainText);
        return enc.TransformFinalBlock(data, 0, data.Length);
    }

    public static string AesDecrypt(byte[] cipherText, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        using var dec = aes.CreateDecryptor();
        // A wrong key or altered data normally fails the padding check and throws a
        // CryptographicException.
        var plain = dec.TransformFinalBlock(cipherText, 0, cipherText.Length);
        return Encoding.UTF8.GetString(plain);
    }
}
