/*
 * Reasons a cloud backup operation can fail, reported to the caller.
 */
namespace Eldalia.Core.CloudBackup;

public enum CloudBackupError
{
    LicenseInvalid,
    LicenseExpired,
    WrongPassword,
    NotRegistered,
    NoBackup,
    TooManyAttempts,
    Tampered,
    Conflict,
    Server,
}
