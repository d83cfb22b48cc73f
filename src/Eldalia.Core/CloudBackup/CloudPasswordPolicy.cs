namespace Eldalia.Core.CloudBackup;

/// <summary>
/// The rules a cloud password has to pass. OPAQUE never sees the password, so
/// nothing server-side can check it: the only copy of these rules is the one
/// every client runs before submitting.
/// </summary>
public static class CloudPasswordPolicy
{
    public const int MinLength = 12;

    /// <summary>
    /// Why a new cloud password is unacceptable, or <c>null</c> if it is fine.
    /// </summary>
    public static string? ValidateNew(string password, string confirmation)
    {
        if (password.Length < MinLength)
        {
            return $"Password must be at least {MinLength} characters.";
        }
        if (password != confirmation)
        {
            return "Passwords need to match.";
        }
        return null;
    }

    /// <summary>
    /// Only checks that a password was entered.
    /// </summary>
    public static string? ValidateExisting(string password)
    {
        return password.Length == 0 ? "Enter your cloud password." : null;
    }
}
