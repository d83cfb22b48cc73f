using Eldalia.Core.Services;

namespace Eldalia.WinUI.Services;

/// <summary>
/// <see cref="IUnlockHandler"/> that folds any legacy password-vault secrets into the new store once the vault is open.
/// </summary>
public sealed class LegacyVaultMigrationHandler : IUnlockHandler
{
    private readonly PasswordVaultSecretStore _legacy;
    private readonly ISecretStore _store;

    /// <summary>
    /// Creates the handler.
    /// </summary>
    /// <param name="legacy">The old password-vault store to drain.</param>
    /// <param name="store">The new store to drain into.</param>
    public LegacyVaultMigrationHandler(PasswordVaultSecretStore legacy, ISecretStore store)
    {
        _legacy = legacy;
        _store = store;
    }

    /// <summary>
    /// Runs the legacy migration into the new store on a background thread.
    /// </summary>
    public Task OnUnlockedAsync() => Task.Run(() => LegacyVaultMigrator.Migrate(_legacy, _store));
}
