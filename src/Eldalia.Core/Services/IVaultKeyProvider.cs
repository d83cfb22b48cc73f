namespace Eldalia.Core.Services;

/// <summary>
/// Requests the vault key.
/// </summary>
public interface IVaultKeyProvider
{
    Task<VaultKeyResult> RequestKeyAsync();
}
