/*
 * Reads, decrypts and writes password-protected vault JSON in which a random 32-byte master key
 * encrypts the entry database with AES-GCM, and a password slot stores that master key wrapped
 * under a scrypt-derived key. Decryption runs Parse, then DecryptMasterKey on the first password
 * slot, then GcmDecrypt of the base64 Db with the header nonce and tag, then ParseFullContent.
 * Export runs the same layers in reverse with a fresh master key, salt and nonces, and writes a
 * single slot.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Eldalia.Core.Models.Aegis;
using Org.BouncyCastle.Crypto.Generators;

namespace Eldalia.Core.Services;

public sealed class AegisVaultService : IAegisVaultService
{
    // Aegis Authenticator scrypt parameters and cipher layout (GCM, 12-byte nonce, 16-byte tag).
    private const int ScryptN = 32768;
    private const int ScryptR = 8;
    private const int ScryptP = 1;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int SaltSize = 32;
    private const int PasswordSlotType = 1;

    /// <summary>
    /// Compact output for the inner database payload only; the outer file is written indented with
    /// its own options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <inheritdoc />
    public bool IsEncrypted(string vaultJson)
    {
        var vault = Parse(vaultJson);
        // Encrypted means the header params exist with non-empty nonce and tag strings; a null
        // Params also fails the pattern.
        return vault.Header.Params is { Nonce.Length: > 0, Tag.Length: > 0 };
    }

    /// <inheritdoc />
    public IReadOnlyList<AegisEntry> ReadUnencrypted(string vaultJson)
    {
        var vault = Parse(vaultJson);
        // Unencrypted vaults keep the content JSON as base64 of UTF-8 bytes in Db, so no key is
        // involved.
        var contentJson = Encoding.UTF8.GetString(Convert.FromBase64String(vault.Db));
        return ParseContent(contentJson);
    }

    /// <inheritdoc />
    public IReadOnlyList<AegisEntry>? Decrypt(string vaultJson, string password)
        => DecryptContent(vaultJson, password)?.Entries;

    /// <summary>
    /// Returns null both when no password slot exists and when the password is wrong; malformed hex
    /// or base64 still throws FormatException.
    /// </summary>
    public AegisVaultContent? DecryptContent(string vaultJson, string password)
    {
        var vault = Parse(vaultJson);
        var masterKey = DecryptMasterKey(vault, password);
        if (masterKey is null)
        {
            return null;
        }

        var ciphertext = Convert.FromBase64String(vault.Db);
        var nonce = Convert.FromHexString(vault.Header.Params.Nonce);
        var tag = Convert.FromHexString(vault.Header.Params.Tag);

        byte[] plaintext;
        try
        {
            plaintext = GcmDecrypt(masterKey, nonce, ciphertext, tag);
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }

        return ParseFullContent(Encoding.UTF8.GetString(plaintext));
    }

    /// <inheritdoc />
    public string ExportEncrypted(IReadOnlyList<AegisEntry> entries, string password)
        => ExportEncrypted(new AegisVaultContent { Version = 1, Entries = [.. entries] }, password);

    /// <summary>
    /// Every call generates a new master key, salt and both nonces, so repeated exports of
    /// identical content differ byte for byte.
    /// </summary>
    public string ExportEncrypted(AegisVaultContent content, string password)
    {
        var masterKey = RandomNumberGenerator.GetBytes(KeySize);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var slotNonce = RandomNumberGenerator.GetBytes(NonceSize);
        var dbNonce = RandomNumberGenerator.GetBytes(NonceSize);

        var slotKey = DeriveKey(password, salt, ScryptN, ScryptR, ScryptP);
        // Wrapping the 32-byte master key yields 32 bytes of ciphertext plus a separate 16-byte
        // tag, both stored as hex in the slot.
        var (wrappedKey, keyTag) = GcmEncrypt(slotKey, slotNonce, masterKey);

        var slot = new AegisSlot
        {
            Type = PasswordSlotType,
            Uuid = Guid.NewGuid().ToString(),
            Key = Convert.ToHexStringLower(wrappedKey),
            KeyParams = new AegisParams
            {
                Nonce = Convert.ToHexStringLower(slotNonce),
                Tag = Convert.ToHexStringLower(keyTag),
            },
            N = ScryptN,
            R = ScryptR,
            P = ScryptP,
            Salt = Convert.ToHexStringLower(salt),
            Repaired = true,
        };

        var plaintext = JsonSerializer.SerializeToUtf8Bytes(content, JsonOptions);
        var (dbCiphertext, dbTag) = GcmEncrypt(masterKey, dbNonce, plaintext);

        var vault = new AegisVaultFile
        {
            Version = 1,
            Header = new AegisHeader
            {
                Slots = [slot],
                Params = new AegisParams
                {
                    Nonce = Convert.ToHexStringLower(dbNonce),
                    Tag = Convert.ToHexStringLower(dbTag),
                },
            },
            Db = Convert.ToBase64String(dbCiphertext),
        };

        return JsonSerializer.Serialize(vault, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Only the first slot with Type 1 is used; null means either that there is no such slot or
    /// that the password caused a GCM tag mismatch.
    /// </summary>
    private static byte[]? DecryptMasterKey(AegisVaultFile vault, string password)
    {
        var slot = vault.Header.Slots?.FirstOrDefault(s => s.Type == PasswordSlotType);
        if (slot is null)
        {
            return null;
        }

        // Parameters are accepted only up to the export defaults (N in 2..32768, r in 1..8, p
        // exactly 1), which caps scrypt's work and memory; anything else throws instead of
        // returning null.
        if (slot.N <= 1 || slot.N > ScryptN || slot.R < 1 || slot.R > ScryptR || slot.P < 1 || slot.P > ScryptP)
        {
            throw new FormatException("Unsupported Aegis scrypt parameters.");
        }

        var slotKey = DeriveKey(password, Convert.FromHexString(slot.Salt), slot.N, slot.R, slot.P);
        var nonce = Convert.FromHexString(slot.KeyParams.Nonce);
        var wrapped = Convert.FromHexString(slot.Key);
        var tag = Convert.FromHexString(slot.KeyParams.Tag);

        try
        {
            return GcmDecrypt(slotKey, nonce, wrapped, tag);
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
    }

    private static byte[] DeriveKey(string password, byte[] salt, int n, int r, int p)
        => SCrypt.Generate(Encoding.UTF8.GetBytes(password), salt, n, r, p, KeySize);

    /// <summary>
    /// GCM keeps the length, so the output buffer matches the ciphertext; Decrypt throws
    /// AuthenticationTagMismatchException on a wrong key or altered data, and the callers map that
    /// to null.
    /// </summary>
    private static byte[] GcmDecrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[] tag)
    {
        using var gcm = new AesGcm(key, TagSize);
        var plaintext = new byte[ciphertext.Length];
        gcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    private static (byte[] ciphertext, byte[] tag) GcmEncrypt(byte[] key, byte[] nonce, byte[] plaintext)
    {
        using var gcm = new AesGcm(key, TagSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        gcm.Encrypt(nonce, plaintext, ciphertext, tag);
        return (ciphertext, tag);
    }

    /// <summary>
    /// A JSON literal null becomes FormatException; malformed JSON surfaces as the deserializer's
    /// JsonException.
    /// </summary>
    private static AegisVaultFile Parse(string vaultJson)
        => JsonSerializer.Deserialize<AegisVaultFile>(vaultJson) ?? throw new FormatException("Invalid Aegis vault JSON.");

    private static IReadOnlyList<AegisEntry> ParseContent(string contentJson)
        => ParseFullContent(contentJson).Entries;

    private static AegisVaultContent ParseFullContent(string contentJson)
        => JsonSerializer.Deserialize<AegisVaultContent>(contentJson)
           ?? throw new FormatException("Invalid Aegis vault contents.");
}
