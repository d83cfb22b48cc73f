namespace Eldalia.Core.CloudBackup;

/// <summary>
/// Persisted cloud backup and sync settings.
/// </summary>
public interface ICloudBackupSettings
{
    string? LastBackupId { get; set; }
    string? LastBackupUpdatedAt { get; set; }
    bool SyncEnabled { get; set; }
    string? SyncPasswordBlob { get; set; }
    bool SyncDirty { get; set; }
}
