namespace Eldalia.Core.CloudBackup;

/// <summary>
/// What the person chose from the cloud backup menu.
/// </summary>
public enum CloudBackupChoice
{
    None,

    /// <summary>Back up now, or replace the saved backup with what is in the vault.</summary>
    BackUp,

    /// <summary>Restore the vault from the saved backup.</summary>
    Restore,

    /// <summary>Change the sync password.</summary>
    ChangePassword,

    /// <summary>Delete the saved backup.</summary>
    Delete,

    /// <summary>Synchronize once now.</summary>
    SyncNow,

    /// <summary>Turn automatic sync on.</summary>
    TurnSyncOn,

    /// <summary>Turn automatic sync off.</summary>
    TurnSyncOff,
}
