namespace Eldalia.Core.CloudBackup;

/// <summary>
/// Subscription signup link.
/// </summary>
public static class CloudBackupLinks
{
    public const string SignupUrl = "https://customer.example/Signup/SIGNUP_LINK_ID";
}
