using Windows.Storage;

namespace Eldalia.WinUI.Services;

/// <summary>
/// Small persisted UI preferences. Writes go through
/// <see cref="ApplicationData.Current"/>'s local settings container.
///
/// Unpackaged Win32 processes have no <see cref="ApplicationData.Current"/>,
/// and the property throws. This accessor probes once and hands back null
/// when no container exists; every getter falls back to its default and
/// every setter no-ops, so preferences persist for packaged distributions
/// and are simply session-scoped when running unpackaged.
/// </summary>
public static class SettingsStore
{
    /// <summary>Null in unpackaged processes - preferences degrade to session-only defaults.</summary>
    private static readonly ApplicationDataContainer? Local = TryGetContainer();

    private static ApplicationDataContainer? TryGetContainer()
    {
        try
        {
            return ApplicationData.Current.LocalSettings;
        }
        catch
        {
            // Unpackaged: no application identity, no settings container.
            return null;
        }
    }

    public static int WindowWidth
    {
        get => GetInt("window-width", 1000);
        set => Set("window-width", value);
    }

    public static int WindowHeight
    {
        get => GetInt("window-height", 640);
        set => Set("window-height", value);
    }

    public static double PaneWidth
    {
        get => GetDouble("pane-width", 300);
        set => Set("pane-width", value);
    }

    public static string? License
    {
        get => GetString("license");
        set => Set("license", value);
    }

    public static bool WelcomeShown
    {
        get => Local?.Values["welcome-shown"] is true;
        set => Set("welcome-shown", value);
    }

    public static string? CloudLastBackupId
    {
        get => GetString("cloud-last-backup-id");
        set => Set("cloud-last-backup-id", value);
    }

    public static string? CloudLastBackupUpdatedAt
    {
        get => GetString("cloud-last-backup-updated-at");
        set => Set("cloud-last-backup-updated-at", value);
    }

    public static bool CloudSyncEnabled
    {
        get => Local?.Values["cloud-sync-enabled"] is true;
        set => Set("cloud-sync-enabled", value);
    }

    /// <summary>
    /// Persisted automatic-cloud-sync backup password, as the sync service
    /// stores it: wrapped under the vault key, never in plain text.
    /// </summary>
    public static string? CloudSyncPasswordBlob
    {
        get => GetString("cloud-sync-password");
        set => Set("cloud-sync-password", value);
    }

    // True from the first vault edit after the last push until that push
    // completes — survives restart.
    public static bool CloudSyncDirty
    {
        get => Local?.Values["cloud-sync-dirty"] is true;
        set => Set("cloud-sync-dirty", value);
    }

    private static int GetInt(string key, int fallback) =>
        Local?.Values[key] is int value ? value : fallback;

    private static double GetDouble(string key, double fallback) =>
        Local?.Values[key] is double value ? value : fallback;

    private static string? GetString(string key) => Local?.Values[key] as string;

    private static void Set(string key, object? value)
    {
        if (Local is null)
            return; // unpackaged process: session-only, nothing to persist.

        if (value is null)
            Local.Values.Remove(key);
        else
            Local.Values[key] = value;
    }
}
