namespace Eldalia.Core.Services;

/// <summary>
/// Whether the vault is in use.
/// </summary>
public interface IVaultLockService
{
    bool IsLocked { get; }

    /// <summary>
    /// Raised when IsLocked changes.
    /// </summary>
    event Action? StateChanged;

    /// <summary>
    /// False when canceled or failed.
    /// </summary>
    Task<bool> EnsureUnlockedAsync();
    
    void Lock();
}
