/*
 * The sync itself: one round against the cloud copy, merged through SyncMerge and applied to the
 * repository, one at a time under _gate.
 */
using Eldalia.Core.CloudBackup;

namespace Eldalia.Core.Sync;

public sealed partial class CloudSyncService
{
    /// <summary>
    /// Merges the vault with the cloud copy, uploads the merge when it differs from that copy, and
    /// applies it here. Nothing happens while sync is off or the vault is locked.
    /// </summary>
    public async Task<SyncStatus> SyncAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var password = _settings.SyncEnabled ? ReadPassword() : null;
            if (password is null)
            {
                return _status;
            }
            var changes = Volatile.Read(ref _changes);
            SetStatus(SyncState.Syncing, _status.LastSynced, "Syncing…");

            var local = _repository.CreateSyncSnapshot();
            SyncSnapshot? merged = null;
            var result = await _cloud.SyncAsync(password, _settings.LastBackupId, _settings.SyncDirty, content =>
            {
                // No content: the cloud has no backup yet, so the merge is the first upload.
                var remote = content is null ? null : SyncSnapshot.FromContent(content);
                merged = SyncMerge.Merge(local, remote ?? new SyncSnapshot(), _time.GetUtcNow());
                return new CloudSyncPlan(merged.ToContent(), remote is null || !merged.EquivalentTo(remote));
            });

            if (merged is not null)
            {
                _applying = true;
                try
                {
                    await _repository.ApplySyncAsync(merged, local);
                }
                finally
                {
                    _applying = false;
                }
            }

            _settings.LastBackupId = result.BackupId;
            _settings.LastBackupUpdatedAt = result.UpdatedAt?.ToString("O");
            // Edits made while this round ran are not in the upload: they stay dirty.
            if (Volatile.Read(ref _changes) == changes)
            {
                _settings.SyncDirty = false;
            }
            SetStatus(SyncState.Synced, _time.GetUtcNow(), "Synced");
        }
        catch (CloudBackupException ex)
        {
            HandleFailure(ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            SetStatus(SyncState.Offline, _status.LastSynced, "Offline — will retry");
        }
        finally
        {
            _gate.Release();
        }
        return _status;
    }
}
