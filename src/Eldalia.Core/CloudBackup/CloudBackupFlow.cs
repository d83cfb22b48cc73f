/*
 * Drives the Cloud Backup menu: ShowAsync fetches the server status, shows a menu and dispatches
 * to back up, restore, change password, delete or sync actions. Actions that read or write pads
 * check the vault lock first and again after slow prompts, then ask the UI for a password and run
 * the server work through RunAsync. RunAsync shows a busy dialog, turns the exceptions it knows
 * into messages and hands back default on failure. A successful back-up or restore stores the
 * backup id and timestamp in settings, which LooksReplayed compares against on later restores, and
 * a sign-in offered from ReportAsync sets _signedIn so ShowAsync retries.
 */
using Eldalia.Core.Licensing;
using Eldalia.Core.Models;
using Eldalia.Core.Models.Aegis;
using Eldalia.Core.Services;
using Eldalia.Core.Sync;

namespace Eldalia.Core.CloudBackup;

/// <summary>
/// What the Settings Cloud Backup row drives: set up / manage an
/// encrypted backup of the pads. Platform-neutral — each app's thin
/// adapter shows the dialogs. It requires a license and offers sign-in
/// or sign-up when there isn't one.
/// </summary>
public sealed class CloudBackupFlow
{
    private readonly ICloudBackupService _cloud;
    private readonly IPadRepository _repository;
    private readonly IVaultLockService _vaultLock;
    private readonly ICloudBackupUi _ui;
    private readonly ICloudBackupSettings _settings;
    private readonly ILicenseSignIn _licenseSignIn;
    private readonly CloudSyncService _sync;

    // A restored backup older than the last one this device saw by more
    // than this needs the user's confirmation.
    private static readonly TimeSpan ReplayTolerance = TimeSpan.FromMinutes(5);

    public CloudBackupFlow(
        ICloudBackupService cloud,
        IPadRepository repository,
        IVaultLockService vaultLock,
        ICloudBackupUi ui,
        ICloudBackupSettings settings,
        ILicenseSignIn licenseSignIn,
        CloudSyncService sync)
    {
        _cloud = cloud;
        _repository = repository;
        _vaultLock = vaultLock;
        _ui = ui;
        _settings = settings;
        _licenseSignIn = licenseSignIn;
        _sync = sync;
    }

    /// <summary>The Settings row's tap.</summary>
    public async Task ShowAsync()
    {
        // The loop resets _signedIn before each attempt; only a successful sign-in from
        // ReportAsync's prompt sets it, so a fetch that failed for lack of a license is retried
        // once the user signs in, and any other failure or a declined prompt ends the loop.
        CloudBackupStatus status;
        do
        {
            _signedIn = false;
            status = await RunAsync(
                "Cloud Backup",
                "Contacting Cloud Backup…",
                () => _cloud.GetStatusAsync());
        } while (status is null && _signedIn);
        // A null status means RunAsync has already shown the user why.
        if (status is null)
        {
            return;
        }

        // The menu gets both the cloud status and the sync status; any choice not matched below
        // does nothing.
        var choice = await _ui.ShowMenuAsync(status, _sync.Status);
        switch (choice)
        {
            case CloudBackupChoice.BackUp:
                await BackUpAsync(status);
                break;
            case CloudBackupChoice.Restore:
                await RestoreAsync();
                break;
            case CloudBackupChoice.ChangePassword:
                await ChangePasswordAsync();
                break;
            case CloudBackupChoice.Delete:
                await DeleteAsync();
                break;
            case CloudBackupChoice.SyncNow:
                await SyncNowAsync();
                break;
            case CloudBackupChoice.TurnSyncOn:
                await TurnSyncOnAsync();
                break;
            case CloudBackupChoice.TurnSyncOff:
                // Turning sync off needs neither an unlocked vault nor a password.
                _sync.Disable();
                break;
        }
    }

    /// <summary>
    /// License sign-in alone, without the Cloud Backup menu.
    /// </summary>
    public Task<bool> SignInAsync() => SignInCoreAsync();

    /// <summary>
    /// Sign in, then — when a backup already exists — offer to restore it,
    /// so a fresh install comes back to its pads.
    /// </summary>
    public async Task<bool> SignInAndOfferRestoreAsync()
    {
        // SignInCoreAsync has already shown any failure message.
        if (!await SignInCoreAsync())
        {
            return false;
        }
        var status = await RunAsync(
            "Cloud Backup",
            "Contacting Cloud Backup…",
            () => _cloud.GetStatusAsync());
        // When the status fetch fails or no backup exists, the method still returns true because
        // sign-in itself succeeded.
        if (status is { BackupExists: true })
        {
            var restore = await _ui.ConfirmAsync(
                "Restore your pads?",
                "You have a Cloud Backup. Restore it to this device? Automatic sync will be turned on so your devices stay in step.",
                "Restore");
            if (restore)
            {
                await RestoreAsync();
            }
        }
        return true;
    }

    // Back up (first time or update). Creating asks for a new cloud
    // password; an update asks for the existing one.
    private async Task BackUpAsync(CloudBackupStatus status)
    {
        // Pads are Eldalia-protected (see IVaultLockService); backup.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }
        // An account that is not registered yet gets the Create mode, so the password becomes the
        // new cloud password.
        var password = await _ui.AskPasswordAsync(
            status.Registered ? CloudPasswordMode.Enter : CloudPasswordMode.Create,
            "Back up");
        if (password is null)
        {
            return;
        }
        // The password round-trip can outlast the session: re-check
        // before reading the vault.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }

        // Entries only: the backup holds the pads, not the app's settings.
        var entries = CollectEntries();
        // CollectEntries skips pads without a secret, so a repository holding only such pads also
        // lands here.
        if (entries.Count == 0)
        {
            await _ui.ShowMessageAsync("Nothing to back up", "Add a one-time pad first.");
            return;
        }

        // A null info means the upload failed and the failure was already reported.
        var info = await RunAsync(
            "Cloud Backup",
            "Encrypting and uploading…",
            () => _cloud.BackUpAsync(password, entries));
        if (info is null)
        {
            return;
        }

        // Stored before sync is turned on, so the remembered backup reflects this upload even if
        // that step returns without enabling sync.
        Remember(info.BackupId, info.UpdatedAt);
        var turnedOn = await TurnOnSyncAfterAsync(password);
        // For example 1 entry reads "1 pad backed up", 3 read "3 pads"; turnedOn is empty or a
        // sentence that starts with a space.
        await _ui.ShowMessageAsync(
            "Backed up",
            $"{entries.Count} pad{(entries.Count == 1 ? "" : "s")} backed up securely.{turnedOn}");
    }

    private async Task RestoreAsync()
    {
        // Pads are Eldalia-protected (see IVaultLockService); restore.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }
        var password = await _ui.AskPasswordAsync(CloudPasswordMode.Enter, "Restore");
        if (password is null)
        {
            return;
        }
        var result = await RunAsync(
            "Cloud Backup",
            "Downloading and decrypting…",
            () => _cloud.RestoreAsync(password));
        if (result is null)
        {
            return;
        }

        // Compares the restored backup's time with the remembered one; see LooksReplayed for the
        // tolerance.
        if (LooksReplayed(result))
        {
            var restoreAnyway = await _ui.ConfirmAsync(
                "Older backup",
                "This backup is older than the last one this device saw. The server may have returned an outdated copy.",
                "Restore anyway");
            if (!restoreAnyway)
            {
                return;
            }
        }

        // Prompts and restore ran unprotected; re-check before writing
        // the pads the user decrypted.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }
        // Each Aegis entry becomes a pad and its secret, in the tuple shape AddRangeAsync takes;
        // the count sizes the progress dialog.
        var items = result.Entries.Select(AegisEntryMapper.ToPad).Select(r => (r.Pad, r.Secret)).ToList();
        await _ui.RunProgressAsync(
            "Restore from Cloud Backup",
            "Restoring",
            items.Count,
            progress => _repository.AddRangeAsync(items, progress));

        // Reached only after the pads are written, so an exception from the write leaves the
        // remembered backup unchanged.
        Remember(result.BackupId, result.UpdatedAt);
        var turnedOn = await TurnOnSyncAfterAsync(password);
        await _ui.ShowMessageAsync(
            "Restored",
            $"{items.Count} pad{(items.Count == 1 ? "" : "s")} restored from your backup.{turnedOn}");
    }

    // Turn automatic sync on with the same password; the returned text
    // tells the user when it wasn't on before.
    private async Task<string> TurnOnSyncAfterAsync(string password)
    {
        // With sync already on it is re-enabled under this password without a vault check, and the
        // empty text leaves the success message unchanged.
        if (_sync.IsEnabled)
        {
            await _sync.EnableAsync(password, syncNow: false);
            return "";
        }
        // Pads are Eldalia-protected (see IVaultLockService); turn sync on.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            // Declining the unlock leaves sync off; the back-up or restore has already succeeded,
            // so only the extra sentence is lost.
            return "";
        }
        await _sync.EnableAsync(password, syncNow: false);
        return " Automatic sync is on: changes now flow between your devices.";
    }

    private async Task TurnSyncOnAsync()
    {
        // Pads are Eldalia-protected (see IVaultLockService); sync on.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }
        var password = await _ui.AskPasswordAsync(CloudPasswordMode.Enter, "Turn on sync");
        if (password is null)
        {
            return;
        }
        // This goes through RunBusyAsync directly, not RunAsync, so exceptions from EnableAsync
        // are not turned into messages in this method.
        var status = await _ui.RunBusyAsync("Cloud Backup", "Syncing…", async () =>
        {
            await _sync.EnableAsync(password, syncNow: true);
            return _sync.Status;
        });
        // Only a state other than Synced is worth a message; success stays silent.
        if (status.State != SyncState.Synced)
        {
            await _ui.ShowMessageAsync("Sync", status.Text);
        }
    }

    private async Task SyncNowAsync()
    {
        // Pads are Eldalia-protected (see IVaultLockService); sync now.
        if (!await _vaultLock.EnsureUnlockedAsync())
        {
            return;
        }
        var status = await _ui.RunBusyAsync(
            "Cloud Backup", "Syncing…", () => _sync.SyncAsync());
        // Unlike turning sync on, the status text is shown whatever the outcome.
        await _ui.ShowMessageAsync("Sync", status.Text);
    }

    // Change the cloud password, keeping the pads. Sync is turned off so
    // it can be turned back on under the new password.
    private async Task ChangePasswordAsync()
    {
        var passwords = await _ui.AskChangePasswordAsync();
        // A null pair means the user cancelled the dialog.
        if (passwords is not { } pair)
        {
            return;
        }
        var (oldPassword, newPassword) = pair;
        // The lambda returns true so RunAsync's default, false, marks any handled failure.
        var changed = await RunAsync(
            "Cloud Backup",
            "Changing password…",
            async () =>
            {
                await _cloud.ChangePasswordAsync(oldPassword, newPassword);
                return true;
            });
        if (changed)
        {
            // Sync was enabled with the old password, so it is switched off and must be turned on
            // again under the new one.
            if (_sync.IsEnabled)
            {
                _sync.Disable();
            }
            await _ui.ShowMessageAsync(
                "Password changed",
                "Your backup is now protected by the new cloud password. Turn automatic sync back on to use it.");
        }
    }

    /// <summary>
    /// No vault check: deleting touches only the server copy and settings, never the pads on the
    /// device.
    /// </summary>
    private async Task DeleteAsync()
    {
        var confirm = await _ui.ConfirmAsync(
            "Delete cloud backup?",
            "This permanently deletes your backup and cloud password from the server. Pads on this device are not affected.",
            "Delete");
        if (!confirm)
        {
            return;
        }
        var password = await _ui.AskPasswordAsync(CloudPasswordMode.Enter, "Delete");
        if (password is null)
        {
            return;
        }
        // As with the password change, true comes back only when the delete did not fail.
        var deleted = await RunAsync(
            "Cloud Backup",
            "Deleting…",
            async () =>
            {
                await _cloud.DeleteAsync(password);
                return true;
            });
        if (deleted)
        {
            _sync.Disable();
            // Clearing the remembered backup means LooksReplayed returns false on the next
            // restore, since there is nothing to compare against.
            _settings.LastBackupId = null;
            _settings.LastBackupUpdatedAt = null;
            await _ui.ShowMessageAsync("Deleted", "Your cloud backup has been deleted.");
        }
    }

    // ------ shared flow plumbing ------

    private async Task<bool> SignInCoreAsync()
    {
        // The waiting UI's cancel callback cancels this token; the using block closes the waiting
        // UI before any message below is shown.
        var cancel = new CancellationTokenSource();
        LicenseSignInException? failure = null;
        using (_ui.ShowSignInWaiting(() => cancel.Cancel()))
        {
            try
            {
                await _licenseSignIn.SignInAsync(cancel.Token);
            }
            catch (LicenseSignInException ex)
            {
                failure = ex;
            }
        }
        // A null error means sign-in succeeded; exceptions other than LicenseSignInException are
        // not caught and reach the caller.
        switch (failure?.Error)
        {
            case null:
                return true;
            case LicenseSignInError.NoEntitlement:
                if (await _ui.PromptNoSubscriptionAsync())
                {
                    await _ui.OpenSignupAsync();
                }
                return false;
            case LicenseSignInError.Failed:
                await _ui.ShowMessageAsync(
                    "Sign-in failed",
                    "We couldn't complete sign-in. Please try again.");
                return false;
            // Any other sign-in error, such as one from cancelling, returns false without a
            // message.
            default:
                return false;
        }
    }

    private List<AegisEntry> CollectEntries()
    {
        var entries = new List<AegisEntry>();
        foreach (var pad in _repository.Pads)
        {
            // Pads whose secret is null or empty are left out of the backup rather than failing
            // it.
            var secret = _repository.GetSecret(pad);
            if (string.IsNullOrEmpty(secret))
            {
                continue;
            }
            entries.Add(AegisEntryMapper.FromPad(pad, secret));
        }
        return entries;
    }

    private bool LooksReplayed(CloudRestoreResult result)
    {
        // With a remembered time of 12:00, a backup from 11:54 is before 11:55 and counts as
        // replayed, while one from 11:56 does not; a missing or unparseable remembered value never
        // counts.
        return _settings.LastBackupUpdatedAt is string last
            && DateTimeOffset.TryParse(last, out var remembered)
            && result.UpdatedAt < remembered - ReplayTolerance;
    }

    private void Remember(string backupId, DateTimeOffset updatedAt)
    {
        _settings.LastBackupId = backupId;
        // The round-trip "O" format keeps the offset and full precision, so TryParse in
        // LooksReplayed gets back the same instant.
        _settings.LastBackupUpdatedAt = updatedAt.ToString("O");
    }

    // Runs the work behind the busy dialog and turns failures into
    // messages; returns default when anything failed.
    private async Task<T?> RunAsync<T>(
        string title, string busyText, Func<Task<T>> work)
    {
        // Each caught family has its own slot so the matching message can be chosen after the busy
        // dialog has closed; exception types not listed here propagate to the caller.
        CloudBackupException? failure = null;
        Exception? unexpected = null;
        // A native library missing from this build turns into a message
        // instead of a crash.
        Exception? unavailable = null;
        T? result = default;
        try
        {
            // Task.Run moves the work off the calling thread while the busy dialog is shown.
            result = await _ui.RunBusyAsync(title, busyText, async () => await Task.Run(work));
        }
        catch (CloudBackupException ex)
        {
            failure = ex;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            unexpected = ex;
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            unavailable = ex;
        }
        // Only one of the three slots can be set, since a single try block caught at most one
        // exception.
        if (failure is not null)
        {
            await ReportAsync(failure);
        }
        else if (unexpected is not null)
        {
            await _ui.ShowMessageAsync("Can't reach Cloud Backup", "Check your internet connection and try again.");
        }
        if (unavailable is not null)
        {
            await _ui.ShowMessageAsync(
                "Cloud Backup unavailable",
                "Cloud Backup isn't available in this build of the app on this device.");
        }
        // Any handled failure yields default: null for reference results, false for bool, which is
        // why callers that only need success pass a lambda returning true.
        return failure is null && unexpected is null && unavailable is null ? result : default;
    }

    /// <summary>
    /// Set by ReportAsync after a prompted sign-in and read by the loop in ShowAsync.
    /// </summary>
    private bool _signedIn;

    private async Task ReportAsync(CloudBackupException e)
    {
        // For license problems the user is offered sign-in or sign-up instead of an error text;
        // the flag tells the prompt whether the license expired.
        if (e.ShouldOfferSignup)
        {
            switch (await _ui.PromptSignInAsync(e.Error == CloudBackupError.LicenseExpired))
            {
                case SignInPromptChoice.SignIn:
                    _signedIn = await SignInCoreAsync();
                    break;
                case SignInPromptChoice.SignUp:
                    await _ui.OpenSignupAsync();
                    break;
            }
            return;
        }
        // Errors not listed fall through to the generic message.
        var (title, message) = e.Error switch
        {
            CloudBackupError.WrongPassword =>
                ("Wrong cloud password", "That cloud password is incorrect."),
            CloudBackupError.NotRegistered =>
                ("No cloud backup", "You haven't set up Cloud Backup yet. Back up first."),
            CloudBackupError.NoBackup =>
                ("No backup found", "There is no backup stored yet."),
            CloudBackupError.TooManyAttempts =>
                ("Too many attempts", "Please wait a few minutes before trying again."),
            CloudBackupError.Tampered =>
                ("Backup could not be verified",
                    "The downloaded backup failed an integrity check, so it was not restored. Try again, and contact support if it persists."),
            _ => ("Cloud Backup error", "Something went wrong talking to Cloud Backup. Please try again."),
        };
        await _ui.ShowMessageAsync(title, message);
    }
}
