using System.Security.Cryptography;
using Foundation;
using Eldalia.Core.Services;
using Security;

namespace Eldalia.Mac.Platform;

/// <summary>Wraps the vault key with a P-256 key in the Secure Enclave: a random 32 byte secret
/// is sealed to its public half with ECIES (X9.63 KDF with SHA-256, AES-GCM) and kept in the app
/// data folder, and the user-presence ACL guards every unwrap.</summary>
public sealed class MacSecureEnclaveKeyProvider(IAppDataFolder folder) : IVaultKeyProvider
{
    private const string KeyTag = "com.quanotec.eldalia.vault";
    private const string WrappedKeyFile = "vault-key.ecies";
    private const int ErrSecUserCanceled = -128;
    private const int ErrSecAuthFailed = -25293;
#pragma warning disable CA1416
    private static readonly SecKeyAlgorithm Algorithm = SecKeyAlgorithm.EciesEncryptionStandardX963Sha256AesGcm;
#pragma warning restore CA1416

    private string WrappedKeyPath => Path.Combine(folder.Path, WrappedKeyFile);

    public Task<VaultKeyResult> RequestKeyAsync() => Task.Run(() =>
    {
        try
        {
            return File.Exists(WrappedKeyPath) ? Unwrap() : Create();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[vault] {ex}");
            return new(VaultKeyStatus.Failed, null);
        }
    });

    private VaultKeyResult Create()
    {
        // A leftover key (say, from a killed run) would make second use fail.
        Delete();
        using var access = new SecAccessControl(
            SecAccessible.WhenUnlockedThisDeviceOnly,
            SecAccessControlCreateFlags.PrivateKeyUsage | SecAccessControlCreateFlags.UserPresence);
        using var key = SecKey.CreateRandomKey(new SecKeyGenerationParameters
        {
            KeyType = SecKeyType.ECSecPrimeRandom,
            KeySizeInBits = 256,
            TokenID = SecTokenID.SecureEnclave,
            PrivateKeyAttrs = new SecKeyParameters
            {
                IsPermanent = true,
                ApplicationTag = NSData.FromString(KeyTag),
                AccessControl = access
            }
        }, out var error);
        // Null when the Secure Enclave token (or its entitlement or team) is unavailable.
        if (key is null)
        {
            Console.Error.WriteLine($"[vault] Secure Enclave key creation failed: {error?.Domain} {error?.Code} {error?.LocalizedDescription}");
            return new(VaultKeyStatus.Unsupported, null);
        }

        using var publicKey = key.GetPublicKey()!;
        var secret = new byte[32];
        RandomNumberGenerator.Fill(secret);
        using var plain = NSData.FromArray(secret);
        using var wrapped = publicKey.CreateEncryptedData(Algorithm, plain, out error);
        if (wrapped is null)
        {
            Delete();
            return new(VaultKeyStatus.Failed, null);
        }
        File.WriteAllBytes(WrappedKeyPath, wrapped.ToArray());
        return new(VaultKeyStatus.Success, SecretCrypto.DeriveKey(secret));
    }

    private VaultKeyResult Unwrap()
    {
        using var key = FindKey();
        if (key is null)
            return Reset(); // blob present but key gone (Enclave reset)

        using var wrapped = NSData.FromArray(File.ReadAllBytes(WrappedKeyPath));
        using var secret = key.CreateDecryptedData(Algorithm, wrapped, out var error);
        if (secret is null)
        {
            var code = error?.Code;
            var canceled = code == ErrSecAuthFailed || code == ErrSecUserCanceled;
            return canceled ? new(VaultKeyStatus.Cancelled, null) : Reset();
        }
        return new(VaultKeyStatus.Success, SecretCrypto.DeriveKey(secret.ToArray()));
    }

    /// <summary>Discards the enclave key and the wrapped secret; whatever they protected can no
    /// longer be decrypted.</summary>
    private VaultKeyResult Reset()
    {
        Delete();
        if (File.Exists(WrappedKeyPath)) File.Delete(WrappedKeyPath);
        return new(VaultKeyStatus.Failed, null);
    }

    private static SecKey? FindKey()
    {
        var query = new SecRecord(SecKind.Key)
        {
            ApplicationTag = NSData.FromString(KeyTag),
            KeyType = SecKeyType.ECSecPrimeRandom
        };
        return SecKeyChain.QueryAsConcreteType(query, out _) as SecKey;
    }

    private static void Delete() => SecKeyChain.Remove(new SecRecord(SecKind.Key)
    {
        ApplicationTag = NSData.FromString(KeyTag)
    });
}
