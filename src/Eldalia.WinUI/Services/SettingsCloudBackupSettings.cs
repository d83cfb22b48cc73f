using Eldalia.Core.CloudBackup;

namespace Eldalia.WinUI.Services;

/// <summary>
/// <see cref="ICloudBackupSettings"/> backed by the app's settings store.
/// </summary>
public sealed class SettingsCloudBackupSettings : ICloudBackupSettings
{
    /// <summary>
    /// The id of the most recently uploaded backup.
    /// </summary>
    public string? LastBackupId
    {
        get => SettingsStore.CloudLastBackupId;
        set => SettingsStore.CloudLastBackupId = value;
    }

    /// <summary>
    /// The <c>updated_at</c> of the most recently uploaded backup.
    /// </summary>
    public string? LastBackupUpdatedAt
    {
        get => SettingsStore.CloudLastBackupUpdatedAt;
        set => SettingsStore.CloudLastBackupUpdatedAt = value;
    }

    /// <summary>
    /// Whether sync is enabled.
    /// </summary>
    public bool SyncEnabled
    {
        get => SettingsStore.CloudSyncEnabled;
        set => SettingsStore.CloudSyncEnabled = value;
    }

    /// <summary>
    /// The stored copy of the sync password, or <see langword="null"/>.
    /// </summary>
    public string? SyncPasswordBlob
    {
        get => SettingsStore.CloudSyncPasswordBlob;
        set => SettingsStore.CloudSyncPasswordBlob = value;
    }

    /// <summary>
    /// Whether there are changes that haven't been uploaded.
    /// </summary>
    public bool SyncDirty
    {
        get => SettingsStore.CloudSyncDirty;
        set => SettingsStore.CloudSyncDirty = value;
    }
}
