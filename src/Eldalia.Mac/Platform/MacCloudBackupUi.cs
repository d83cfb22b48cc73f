/*
 * Builds the cloud backup dialogs from NSAlert instances and the shared Dialogs helpers, then
 * turns what the user clicks into the core choice enums. The backup menu is an alert whose
 * accessory view is a vertical stack of buttons. Each button stores its choice in a captured local
 * and dismisses the alert, so the value returned after RunAsync is the button that was pressed, or
 * None after Close. Sign-in waiting is a progress sheet wrapped in a closer that both its cancel
 * button and the caller can dispose.
 */
using AppKit;
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Sync;

namespace Eldalia.Mac.Platform;

/// <summary>Cloud Backup dialogs.</summary>
public sealed class MacCloudBackupUi : ICloudBackupUi
{
    public async Task<CloudBackupChoice> ShowMenuAsync(CloudBackupStatus status, SyncStatus sync)
    {
        // Stays None unless a stack button sets it, so Close or any other dismissal returns None.
        var choice = CloudBackupChoice.None;
        // Three cases: unregistered explains on-device encryption, registered with a backup shows
        // the last update in local time, and registered without a backup says nothing has been
        // uploaded.
        var message = status.Registered
            ? status.BackupExists
                ? $"Last backup: {status.UpdatedAt?.ToLocalTime():f}."
                : "A cloud password is set, but nothing has been backed up yet."
            : "No cloud backup yet. Your pads are encrypted on this device before upload, " +
              "so the cloud password is never sent to the server.";
        using var alert = new NSAlert { MessageText = "Cloud backup", InformativeText = message };
        alert.AddButton("Close");

        var stack = new NSStackView
        {
            Orientation = NSUserInterfaceLayoutOrientation.Vertical,
            Spacing = 6,
            Alignment = NSLayoutAttribute.Leading
        };
        // Each button writes its value into choice and dismisses the alert with the first button's
        // result. The real choice travels in the captured variable, not in the alert result.
        void Add(string text, CloudBackupChoice value)
        {
            var button = NSButton.CreateButton(text, () =>
            {
                choice = value;
                Dialogs.Dismiss(alert, Dialogs.First);
            });
            button.BezelStyle = NSBezelStyle.Rounded;
            stack.AddArrangedSubview(button);
        }
        Add("Back up now", CloudBackupChoice.BackUp);
        // Restore and the sync controls appear only when a backup exists, with the sync status
        // label above them.
        if (status.BackupExists)
        {
            Add("Restore from backup…", CloudBackupChoice.Restore);
            stack.AddArrangedSubview(NSTextField.CreateLabel(sync.Text));
            // When sync is off, only the turn-on button is shown. Otherwise Sync now and Turn off
            // both appear.
            if (sync.State == SyncState.Off)
                Add("Turn on automatic sync…", CloudBackupChoice.TurnSyncOn);
            else
            {
                Add("Sync now", CloudBackupChoice.SyncNow);
                Add("Turn off automatic sync", CloudBackupChoice.TurnSyncOff);
            }
        }
        // Password change and deletion need only registration, not an uploaded backup.
        if (status.Registered)
        {
            Add("Change cloud password…", CloudBackupChoice.ChangePassword);
            Add("Delete cloud backup…", CloudBackupChoice.Delete);
        }
        var hint = NSTextField.CreateLabel(
            "If you forget the cloud password, the backup cannot be recovered.");
        hint.Font = NSFont.SystemFontOfSize(11);
        stack.AddArrangedSubview(hint);
        // The stack is sized to a 300-point width and its fitting height before it becomes the
        // accessory view. Layout then fits the alert around it.
        stack.Frame = new CoreGraphics.CGRect(0, 0, 300, stack.FittingSize.Height);
        alert.AccessoryView = stack;
        alert.Layout();
        await Dialogs.RunAsync(alert);
        return choice;
    }

    /// <summary>
    /// Create mode enforces the policy minimum and asks for confirmation. Any other mode is a plain
    /// entry with no minimum length.
    /// </summary>
    public Task<string?> AskPasswordAsync(CloudPasswordMode mode, string? primaryText) =>
        mode == CloudPasswordMode.Create
            ? Dialogs.PasswordAsync(
                "Create cloud password",
                "Choose a password of at least 12 characters. " +
                "It encrypts your backup on this device and cannot be recovered if you forget it.",
                primaryText, confirm: true, minimumLength: CloudPasswordPolicy.MinLength)
            : Dialogs.PasswordAsync("Cloud password", "Enter your cloud password.",
                primaryText, confirm: false, minimumLength: 0);

    public async Task<(string OldPassword, string NewPassword)?> AskChangePasswordAsync()
    {
        // The validator first reports any problem with the current password, and only then checks
        // the new password against its confirmation.
        var values = await Dialogs.FormAsync("Change cloud password",
            "Your new password needs at least 12 characters.",
            "Change",
            [new("Current cloud password", true, ""),
             new("New cloud password", true, ""),
             new("Confirm new password", true, "")],
            v => CloudPasswordPolicy.ValidateExisting(v[0])
                ?? CloudPasswordPolicy.ValidateNew(v[1], v[2]));
        // A null result means the form was cancelled. Otherwise the confirmation field is dropped.
        return values is null ? null : (values[0], values[1]);
    }

    public Task<bool> ConfirmAsync(string title, string message, string primaryText) =>
        Dialogs.ConfirmAsync(title, message, primaryText);

    public Task ShowMessageAsync(string title, string message) =>
        Dialogs.MessageAsync(title, message);

    public Task<T> RunBusyAsync<T>(string title, string busyText, Func<Task<T>> work) =>
        Dialogs.BusyAsync(title, busyText, work);

    public Task RunProgressAsync(string title, string verb, int total, Func<IProgress<int>, Task> work) =>
        Dialogs.ProgressAsync(title, verb, total, work);

    public async Task<SignInPromptChoice> PromptSignInAsync(bool expired)
    {
        using var alert = new NSAlert
        {
            MessageText = expired ? "Your license has expired" : "Cloud Backup is a paid feature",
            InformativeText = expired
                ? "Sign in again to refresh your license, or renew your subscription. Your existing backup is kept."
                : "Sign in with your QuanoTec account, or sign up for a subscription. " +
                  "Your pads are encrypted on this device so only you can read them."
        };
        alert.AddButton("Sign in");
        alert.AddButton(expired ? "Renew" : "Sign up");
        alert.AddButton("Not now");
        // Buttons are identified by order: Sign in first, Sign up or Renew second. Not now, or any
        // other result, maps to NotNow.
        var result = await Dialogs.RunAsync(alert);
        return result switch
        {
            Dialogs.First => SignInPromptChoice.SignIn,
            Dialogs.Second => SignInPromptChoice.SignUp,
            _ => SignInPromptChoice.NotNow
        };
    }

    public async Task<bool> PromptNoSubscriptionAsync()
    {
        using var alert = new NSAlert
        {
            MessageText = "No subscription found",
            InformativeText = "This account doesn't have a Eldalia subscription or license seat. " +
                "Sign up, or ask your administrator to assign you a seat."
        };
        alert.AddButton("Sign up");
        alert.AddButton("Not now");
        // True only when Sign up, the first button, is chosen.
        return await Dialogs.RunAsync(alert) == Dialogs.First;
    }

    public IDisposable ShowSignInWaiting(Action cancel)
    {
        // Declared before the sheet so the cancel lambda can reach the closer that is assigned
        // afterwards.
        SheetCloser? closer = null;
        var sheet = new Dialogs.ProgressSheet(
            "Sign in",
            "Finish signing in using the page that opened in your browser…",
            determinate: true, cancel: () =>
            {
                // Closes the sheet before notifying the caller. SheetCloser makes this close and
                // the caller's later Dispose close the sheet only once.
                closer?.Dispose();
                cancel();
            });
        closer = new SheetCloser(sheet);
        return closer;
    }

    public Task OpenSignupAsync()
    {
        // Opens the signup page in the default browser and completes at once.
        NSWorkspace.SharedWorkspace.OpenUrl(
            new Foundation.NSUrl("https://customer.quanotec.example/Signup/SIGNUP-CAMPAIGN-ID-PLACEHOLDER"));
        return Task.CompletedTask;
    }

    /// <summary>Closes a sheet exactly once.</summary>
    private sealed class SheetCloser(Dialogs.ProgressSheet sheet) : IDisposable
    {
        /// <summary>
        /// Set on the first Dispose, so any later call returns early.
        /// </summary>
        private bool _closed;
        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            sheet.Dispose();
        }
    }
}
