using CommunityToolkit.Mvvm.Messaging;
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Sync;
using Eldalia.WinUI.Views.Dialogs;

namespace Eldalia.WinUI.Services;

/// <summary>
/// <see cref="ICloudBackupUi"/> implementation that shows the native XAML dialogs.
/// </summary>
public sealed class WindowsCloudBackupUi : ICloudBackupUi
{
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Creates the UI.
    /// </summary>
    /// <param name="dialogs">Hosts the dialogs.</param>
    public WindowsCloudBackupUi(IDialogService dialogs)
    {
        _dialogs = dialogs;
    }

    /// <summary>
    /// Builds and shows the backup menu, resolving with what the user picked.
    /// </summary>
    /// <remarks>
    /// Only one <see cref="CloudBackupDialog"/> may be showing at a time, so it is awaited to
    /// completion here.
    /// </remarks>
    /// <param name="status">The account and latest backup to show.</param>
    /// <param name="sync">The current sync state.</param>
    /// <returns>The chosen option.</returns>
    public async Task<CloudBackupChoice> ShowMenuAsync(CloudBackupStatus status, SyncStatus sync)
    {
        var dialog = new CloudBackupDialog(status, sync);
        await _dialogs.ShowAsync(dialog);
        return dialog.Choice;
    }

    /// <summary>
    /// Asks for the secret-encryption password in the given <paramref name="mode"/>.
    /// </summary>
    /// <returns>The entered password, or <see langword="null"/> if cancelled.</returns>
    public async Task<string?> AskPasswordAsync(CloudPasswordMode mode, string primaryText)
    {
        var dialog = new CloudPasswordDialog(mode, primaryText);
        return (await _dialogs.ShowAsync(dialog) == ContentDialogResult.Primary) ? dialog.Password : null;
    }

    /// <summary>
    /// Asks for the current password and a new one.
    /// </summary>
    public async Task<(string OldPassword, string NewPassword)?> AskChangePasswordAsync()
    {
        var dialog = new CloudChangePasswordDialog();
        return await _dialogs.ShowAsync(dialog) == ContentDialogResult.Primary
            ? (dialog.OldPassword, dialog.NewPassword)
            : null;
    }

    /// <summary>
    /// Shows a Yes/No confirmation with the given <paramref name="primaryText"/>.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message, string primaryText)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primaryText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };

        return await _dialogs.ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Shows a message with an OK button.
    /// </summary>
    public Task ShowMessageAsync(string title, string message) => _dialogs.ShowMessageAsync(title, message);

    /// <summary>
    /// Shows an indeterminate progress dialog while the work runs.
    /// </summary>
    public async Task<T> RunBusyAsync<T>(string title, string busyText, Func<Task<T>> work)
    {
        var progress = new ImportProgressDialog(title);
        _dialogs.Prepare(progress);
        _ = progress.ShowAsync();
        progress.ShowIndeterminate(busyText);

        try
        {
            return await work();
        }
        finally
        {
            progress.Hide();
        }
    }

    /// <summary>
    /// Shows determinate progress over <paramref name="total"/> items.
    /// </summary>
    public async Task RunProgressAsync(string title, string verb, int total, Func<IProgress<int>, Task> work)
    {
        var progress = new ImportProgressDialog(title);
        _dialogs.Prepare(progress);
        _ = progress.ShowAsync();
        progress.ReportProgress(0, total, $"{verb} 0 of {total}…");

        try
        {
            var reporter = new Progress<int>(done => progress.ReportProgress(done, total, $"{verb} {done} of {total}…"));
            await work(reporter);
        }
        finally
        {
            progress.Hide();
        }
    }

    /// <summary>
    /// Shows the sign-in/sign-up dialog; defaults to signing in.
    /// </summary>
    /// <param name="expired">Whether the prompt is reporting an expired subscription.</param>
    /// <returns>What the user chose.</returns>
    public async Task<SignInPromptChoice> PromptSignInAsync(bool expired)
    {
        var dialog = new ContentDialog
        {
            Title = expired ? "Your license has expired" : "Cloud Backup is a paid feature",
            Content = new TextBlock
            {
                Text = expired
                    ? "Sign in again to refresh your license, or renew your subscription. Your existing backup is kept."
                    : "Sign in with your Brightwater Labs account, or sign up for a subscription. Your pads are encrypted on this device so only you can read them.",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "Sign in",
            SecondaryButtonText = expired ? "Renew" : "Sign up",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
        };

        return await _dialogs.ShowAsync(dialog) switch
        {
            ContentDialogResult.Primary => SignInPromptChoice.SignIn,
            ContentDialogResult.Secondary => SignInPromptChoice.SignUp,
            _ => SignInPromptChoice.NotNow,
        };
    }

    /// <summary>
    /// Tells the user they're signed in but have no subscription, with a way to sign up.
    /// </summary>
    /// <returns><see langword="true"/> if they chose to sign up.</returns>
    public async Task<bool> PromptNoSubscriptionAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "No subscription found",
            Content = new TextBlock
            {
                Text = "This account doesn't have a Eldalia subscription or license seat. Sign up, or ask your " +
                       "administrator to assign you a seat.",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "Sign up",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
        };

        return await _dialogs.ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Shows a non-modal dialog saying the app is waiting on the browser.
    /// </summary>
    public IDisposable ShowSignInWaiting(Action cancel)
    {
        var dialog = new ContentDialog
        {
            Title = "Sign in",
            Content = new TextBlock
            {
                Text = "Finish signing in using your browser, then come back here.",
                TextWrapping = TextWrapping.Wrap,
            },
            CloseButtonText = "Cancel",
        };

        _dialogs.Prepare(dialog);
        _ = dialog.ShowAsync().AsTask().ContinueWith(_ => cancel(), TaskScheduler.Default);
        return new Closer(dialog);
    }

    /// <summary>
    /// Opens the sign up page.
    /// </summary>
    public async Task OpenSignupAsync()
    {
        await global::Windows.System.Launcher.LaunchUriAsync(
            new Uri("https://customer.brightwater.example/Signup/SIGNUP_ID"));
    }

    private sealed class Closer : IDisposable
    {
        private readonly ContentDialog _dialog;

        public Closer(ContentDialog dialog)
        {
            _dialog = dialog;
        }

        public void Dispose() => _dialog.Hide();
    }
}
