/*
 * Declares the cloud backup operations, each async and cancellable through an optional token. Sync
 * takes the known backup id, a flag for local changes and a reconcile function that turns vault
 * content into a sync plan.
 */
using Eldalia.Core.Models.Aegis;

namespace Eldalia.Core.CloudBackup;

public interface ICloudBackupService
{
    /// <summary>
    /// The only operation here that takes no password.
    /// </summary>
    Task<CloudBackupStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the entries to back up under the password and returns info on the saved backup.
    /// </summary>
    Task<CloudBackupInfo> BackUpAsync(
        string password,
        IReadOnlyList<AegisEntry> entries,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// One round of sync with the saved backup.
    /// </summary>
    Task<CloudSyncResult> SyncAsync(
        string password,
        string? knownBackupId,
        bool localChanged,
        Func<AegisVaultContent, CloudSyncPlan> reconcile,
        CancellationToken cancellationToken = default);

    Task<CloudRestoreResult> RestoreAsync(string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs both the current and the new password.
    /// </summary>
    Task ChangePasswordAsync(
        string oldPassword,
        string newPassword,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete the saved backup.
    /// </summary>
    Task DeleteAsync(string password, CancellationToken cancellationToken = default);
}
