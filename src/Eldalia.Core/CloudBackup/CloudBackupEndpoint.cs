namespace Eldalia.Core.CloudBackup;

/// <summary>
/// The Cloud Backup API base: the <c>ELDALIA_CLOUD_URL</c> override,
/// else the production host. Tests point the override at a local mock.
/// </summary>
public static class CloudBackupEndpoint
{
    /// <summary>The production Cloud Backup host.</summary>
    public const string Default = "https://eldalia-backup.example";

    public static Uri Resolve()
    {
        var configured = Environment.GetEnvironmentVariable("ELDALIA_CLOUD_URL");
        return new Uri(string.IsNullOrWhiteSpace(configured) ? Default : configured);
    }
}
