using Eldalia.Core.Models.Aegis;

namespace Eldalia.Core.Services;

/// <summary>
/// Reads and writes Aegis vaults.
/// </summary>
public interface IAegisVaultService
{
    /// <summary>
    /// Whether the vault JSON is encrypted.
    /// </summary>
    bool IsEncrypted(string vaultJson);

    /// <summary>
    /// Read entries from an unencrypted vault.
    /// </summary>
    IReadOnlyList<AegisEntry> ReadUnencrypted(string vaultJson);

    /// <summary>
    /// Decrypt the vault with the password and read its entries.
    /// </summary>
    IReadOnlyList<AegisEntry> Decrypt(string vaultJson, string password);

    /// <summary>
    /// Export an encrypted vault protected by <paramref name="password" />.
    /// </summary>
    string ExportEncrypted(IReadOnlyList<AegisEntry> entries, string password);
    string ExportEncrypted(AegisVaultContent content, string password);
    AegisVaultContent DecryptContent(string vaultJson, string password);
}
