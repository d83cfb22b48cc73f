using System.Security.Cryptography;
using System.Text;

namespace Eldalia.Core.Services;

/// <summary>
/// Secret encryption with AES-256-GCM.
///
/// Blob layout: nonce(12) | tag(16) | ciphertext. The AAD binds the entry name, so ciphertexts
/// cannot be swapped between entries. Key: HKDF-SHA256 over the signature with info
/// "eldalia-winui secret key v1".
/// </summary>
public static class SecretCrypto
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly byte[] KeyInfo = Encoding.UTF8.GetBytes(
        "eldalia-winui secret key v1");

    /// <summary>
    /// Derives the 256-bit AES key from the signature via HKDF-SHA256, without a salt.
    /// </summary>
    public static byte[] DeriveKey(byte[] signature)
    {
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, signature, 32, null, KeyInfo);
    }

    public static byte[] Encrypt(byte[] key, string name, string plaintext)
    {
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var blob = new byte[NonceSize + TagSize + plain.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        var tag = blob.AsSpan(NonceSize, TagSize);
        var cipher = blob.AsSpan(NonceSize + TagSize);

        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(name));
        CryptographicOperations.ZeroMemory(plain);
        return blob;
    }

    /// <summary>Null on any tamper, truncation or wrong key.</summary>
    public static string? TryDecrypt(byte[] key, string name, byte[] blob)
    {
        if (blob.Length < NonceSize + TagSize)
        {
            return null;
        }

        var plainBuffer = new byte[blob.Length - NonceSize - TagSize];
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Decrypt(
                blob.AsSpan(0, NonceSize),
                blob.AsSpan(NonceSize + TagSize),
                blob.AsSpan(NonceSize, TagSize),
                plainBuffer,
                Encoding.UTF8.GetBytes(name));
            return Encoding.UTF8.GetString(plainBuffer);
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBuffer);
        }
    }
}
