using System.Security.Cryptography;
using System.Text;

namespace Eldalia.Core.CloudBackup;

/// <summary>
/// The device half of Cloud Backup. Two keys, one blob. Neither key — and
/// so no plaintext — ever reaches the server.
///
/// WrapKey: <c>HKDF(OPAQUE export key, info = "eldalia cloud wrap v1")</c>,
/// with the credential id and backup id bound as AEAD AAD so a blob can't be
/// swapped across accounts. BackupKey: 32 random bytes sealing the pad
/// entries as an Aegis plaintext.
/// </summary>
public static class CloudBackupCrypto
{
    /// <summary>AES-256 for both the wrap and the seal.</summary>
    public const int KeySize = 32;

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int HashSize = 32; // SHA-256 of the vault's JSON

    private static readonly byte[] WrapInfo = Encoding.ASCII.GetBytes("eldalia cloud wrap v1");
    private static readonly byte[] AadPrefix = Encoding.ASCII.GetBytes("eldalia-cloud-backup-v1");

    /// <summary>
    /// The OPAQUE input: the password's UTF-8 bytes, NFKC-normalized first,
    /// so the same password gives the same bytes on every platform.
    /// </summary>
    public static byte[] PasswordBytes(string password) =>
        Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC));

    /// <summary>
    /// WrapKey: HKDF-SHA256 over the OPAQUE export key.
    /// </summary>
    public static byte[] DeriveWrapKey(ReadOnlySpan<byte> exportKey)
    {
        var wrapKey = new byte[KeySize];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, exportKey, wrapKey, default, WrapInfo);
        return wrapKey;
    }

    /// <summary>A fresh backup key for a first backup.</summary>
    public static byte[] NewBackupKey() => RandomNumberGenerator.GetBytes(KeySize);

    /// <summary>
    /// A fresh backup id: 128 random bits as URL-safe base64 without padding.
    /// </summary>
    public static string NewBackupId() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// The Aegis password the backup key seals under: the key's own
    /// base64, so the file needs nothing but the entries and this key.
    /// </summary>
    public static string AegisPassword(ReadOnlySpan<byte> backupKey) =>
        Convert.ToBase64String(backupKey);

    /// <summary>
    /// The SHA-256 of the vault's raw JSON, carried inside the wrapped blob.
    /// </summary>
    public static byte[] HashVault(string vaultJson) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(vaultJson));

    /// <summary>
    /// The header blob: <c>nonce || tag || AES-256-GCM(wrapKey, backupKey || vaultHash)</c>,
    /// with the credential id and backup id as AAD.
    /// </summary>
    public static byte[] Wrap(
        ReadOnlySpan<byte> wrapKey,
        ReadOnlySpan<byte> backupKey,
        ReadOnlySpan<byte> vaultHash,
        string credentialId,
        string backupId)
    {
        var plaintext = new byte[KeySize + HashSize];
        backupKey.CopyTo(plaintext);
        vaultHash.CopyTo(plaintext.AsSpan(KeySize));

        var blob = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        var tag = blob.AsSpan(NonceSize, TagSize);

        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(wrapKey, TagSize);
        gcm.Encrypt(nonce, plaintext, blob.AsSpan(NonceSize + TagSize), tag, Aad(credentialId, backupId));
        CryptographicOperations.ZeroMemory(plaintext);
        return blob;
    }

    /// <summary>
    /// Unwrap a header with the OPAQUE-derived key, or <c>null</c> when it
    /// has the wrong length or doesn't open: a different key, a different
    /// account or backup, or a tampered header. The caller never says which.
    /// </summary>
    public static UnwrappedBackupKey? Unwrap(
        ReadOnlySpan<byte> wrapKey,
        ReadOnlySpan<byte> blob,
        string credentialId,
        string backupId)
    {
        if (blob.Length != NonceSize + KeySize + HashSize + TagSize)
        {
            return null;
        }
        var plaintext = new byte[KeySize + HashSize];
        try
        {
            using var gcm = new AesGcm(wrapKey, TagSize);
            gcm.Decrypt(
                blob[..NonceSize],
                blob[(NonceSize + TagSize)..],
                blob.Slice(NonceSize, TagSize),
                plaintext,
                Aad(credentialId, backupId));
        }
        catch (CryptographicException)
        {
            return null;
        }
        return new UnwrappedBackupKey(plaintext[..KeySize], plaintext[KeySize..]);
    }

    private static byte[] Aad(string credentialId, string backupId)
    {
        var aad = new List<byte>();
        aad.AddRange(AadPrefix);
        aad.Add(0);
        aad.AddRange(Encoding.UTF8.GetBytes(credentialId));
        aad.Add(0);
        aad.AddRange(Encoding.UTF8.GetBytes(backupId));
        return [.. aad];
    }
}

/// <summary>The unwrapped header: the backup key and the sealed vault's hash.</summary>
public sealed record UnwrappedBackupKey(byte[] BackupKey, byte[] VaultHash);
