/*
 * Immutable records describe cloud backup status, a sync plan pairing merged vault content with an
 * upload flag, sync and restore results, and backup info, while a sealed exception carries a typed
 * error.
 */
using Eldalia.Core.Models.Aegis;

namespace Eldalia.Core.CloudBackup;

public sealed record CloudBackupStatus(
    bool Registered,
    bool BackupExists,
    DateTimeOffset? UpdatedAt,
    string? CredentialId,
    string? BackupId = null);

public sealed record CloudSyncPlan(AegisVaultContent Merged, bool Upload);

public sealed record CloudSyncResult(
    string BackupId,
    DateTimeOffset? UpdatedAt,
    bool Reconciled,
    bool Uploaded);

public sealed record CloudBackupInfo(string BackupId, DateTimeOffset UpdatedAt);

public sealed record CloudRestoreResult(
    IReadOnlyList<AegisEntry> Entries,
    string BackupId,
    DateTimeOffset UpdatedAt);

/// <summary>
/// The exception message is the error's name alone, or the name followed by ": " and the detail
/// when a detail is given.
/// </summary>
public sealed class CloudBackupException(CloudBackupError error, string? detail = null)
    : Exception(detail is null ? error.ToString() : $"{error}: {detail}")
{
    public CloudBackupError Error { get; } = error;

    /// <summary>
    /// True only for the two license errors.
    /// </summary>
    public bool ShouldOfferSignup => Error is CloudBackupError.LicenseInvalid or
        CloudBackupError.LicenseExpired;
}
