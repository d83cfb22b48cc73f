/*
 * Stores preferences, the license string and the cloud-sync state as separate keys in the standard
 * NSUserDefaults. One class serves both the cloud-backup settings interface and the license store
 * interface. Unset boolean keys read as false, and absent string keys read as null.
 */
using Foundation;
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Licensing;

namespace Eldalia.Mac.Platform;

/// <summary>App settings and the license, kept in the user defaults.</summary>
public sealed class MacSettings : ICloudBackupSettings, ILicenseStore
{
    private readonly NSUserDefaults _defaults = NSUserDefaults.StandardUserDefaults;

    public bool WelcomeShown
    {
        get => _defaults.BoolForKey("welcome-shown");
        set => _defaults.SetBool(value, "welcome-shown");
    }

    // ILicenseStore
    public string? Load() => _defaults.StringForKey("license");
    public void Save(string license) => _defaults.SetString(license, "license");
    public void Clear() => _defaults.RemoveObject("license");

    public string? LastBackupId { get => _defaults.StringForKey("cloud-last-backup-id"); set => Put("cloud-last-backup-id", value); }
    public string? LastBackupUpdatedAt { get => _defaults.StringForKey("cloud-last-backup-updated-at"); set => Put("cloud-last-backup-updated-at", value); }

    public bool SyncEnabled
    {
        get => _defaults.BoolForKey("cloud-sync-enabled");
        set => _defaults.SetBool(value, "cloud-sync-enabled");
    }

    /// <summary>
    /// Whatever blob the caller assigns is written as a plain string in the defaults, and null
    /// removes it.
    /// </summary>
    public string? SyncPasswordBlob { get => _defaults.StringForKey("cloud-sync-password"); set => Put("cloud-sync-password", value); }

    public bool SyncDirty
    {
        get => _defaults.BoolForKey("cloud-sync-dirty");
        set => _defaults.SetBool(value, "cloud-sync-dirty");
    }

    /// <summary>
    /// Assigning null removes the key instead of storing an empty string, so a cleared value reads
    /// back as null.
    /// </summary>
    private void Put(string key, string? value)
    {
        if (value is null) _defaults.RemoveObject(key);
        else _defaults.SetString(value, key);
    }
}
