using Eldalia.Core.Services;

namespace Eldalia.WinUI.Services;

/// <summary>
/// One-time move of OTP seeds from a legacy secret store into the Windows
/// vault. A seed is only deleted from the legacy store after the vault write
/// is confirmed, so the migration is safe to run on every launch until legacy
/// keys are empty.
/// </summary>
public static class LegacyVaultMigrator
{
    public static void Migrate(ISecretStore legacy, ISecretStore target)
    {
        foreach (var key in legacy.ListKeys())
        {
            var secret = legacy.TryGet(key);
            if (secret is null)
                continue;

            target.Save(key, secret);
            if (target.TryGet(key) == secret)
                legacy.Delete(key);
        }
    }
}
