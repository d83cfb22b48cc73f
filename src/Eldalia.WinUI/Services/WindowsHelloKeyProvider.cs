using System.Text;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;
using Eldalia.Core.Services;

namespace Eldalia.WinUI.Services;

/// <summary>
/// Windows Hello implementation of <see cref="IVaultKeyProvider"/>, backed by <see cref="KeyCredentialManager"/>.
/// A named Windows Hello key is created once and then used to sign a fixed challenge; the signature is
/// deterministic, so it keeps deriving the exact same AES key for the lifetime of the credential.
/// </summary>
public sealed class WindowsHelloKeyProvider : IVaultKeyProvider
{
    /// <summary>
    /// The Windows Hello credential name.
    /// </summary>
    private const string CredentialName = "com.quanotec.eldalia";

    // Fixed challenge signed to derive the master key. Changing it breaks every previously encrypted secret.
    private static readonly byte[] Challenge = Encoding.UTF8.GetBytes("eldalia-winui secret vault unlock v1");

    /// <summary>
    /// Asks Windows Hello to sign the challenge and derives the AES key from the signature.
    /// </summary>
    /// <returns>The result.</returns>
    public async Task<VaultKeyResult> RequestKeyAsync()
    {
        try
        {
            if (!await KeyCredentialManager.IsSupportedAsync())
            {
                return new VaultKeyResult(VaultKeyStatus.Unsupported);
            }

            var opened = await KeyCredentialManager.OpenAsync(CredentialName);
            KeyCredential? credential = opened.Credential;

            if (opened.Status == KeyCredentialStatus.NotFound)
            {
                var created = await KeyCredentialManager.RequestCreateAsync(CredentialName, KeyCredentialCreationOption.FailIfExists);
                if (created.Status == KeyCredentialStatus.UserCanceled)
                {
                    return new VaultKeyResult(VaultKeyStatus.Cancelled);
                }

                credential = created.Credential;
            }
            else if (opened.Status == KeyCredentialStatus.UserCanceled)
            {
                return new VaultKeyResult(VaultKeyStatus.Cancelled);
            }

            if (credential is null)
            {
                return new VaultKeyResult(VaultKeyStatus.Failed);
            }

            KeyCredentialOperationResult signResult = await credential.RequestSignAsync(CryptographicBuffer.CreateFromByteArray(Challenge));

            if (signResult.Status == KeyCredentialStatus.UserCanceled)
            {
                return new VaultKeyResult(VaultKeyStatus.Cancelled);
            }

            if (signResult.Status != KeyCredentialStatus.Success)
            {
                return new VaultKeyResult(VaultKeyStatus.Failed);
            }

            CryptographicBuffer.CopyToByteArray(signResult.Result, out byte[] signature);
            return new VaultKeyResult(VaultKeyStatus.Success, SecretCrypto.DeriveKey(signature));
        }
        catch
        {
            // Windows Hello unavailable (no device, policy, etc.).
            return new VaultKeyResult(VaultKeyStatus.Failed);
        }
    }
}
