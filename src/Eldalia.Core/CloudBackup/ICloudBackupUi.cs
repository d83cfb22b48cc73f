using Eldalia.Core.Sync;

namespace Eldalia.Core.CloudBackup;

/// <summary>
/// Whether the person is making a new sync password or typing the one they had before.
/// </summary>
public enum CloudPasswordMode { Create, Enter }

/// <summary>
/// What the person chose when asked to sign in.
/// </summary>
public enum SignInPromptChoice
{
    NotNow,
    SignIn,
    SignUp,
}

/// <summary>
/// Screens for cloud backup.
/// </summary>
public interface ICloudBackupUi
{
    /// <summary>
    /// Asks what to do about the backup and sync.
    /// None means the person gave up.
    /// </summary>
    Task<CloudBackupChoice> ShowMenuAsync(CloudBackupStatus status, SyncStatus sync);

    /// <summary>
    /// Asks for the sync password and returns what was typed, or null when the person gave up.
    /// </summary>
    Task<string?> AskPasswordAsync(CloudPasswordMode mode, string primaryText);

    /// <summary>
    /// Asks for the current sync password and a new one, or null when the person gave up.
    /// </summary>
    Task<(string OldPassword, string NewPassword)?> AskChangePasswordAsync();

    /// <summary>
    /// Yes/no question.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string primaryText);

    /// <summary>
    /// One button.
    /// </summary>
    Task ShowMessageAsync(string title, string message);

    /// <summary>
    /// A spinner around work with no measurable progress.
    /// </summary>
    Task<T> RunBusyAsync<T>(string title, string busyText, Func<Task<T>> work);

    /// <summary>
    /// A progress bar over a job of known size.
    /// </summary>
    Task RunProgressAsync(string title, string verb, int total, Func<IProgress<int>, Task> work);

    /// <summary>
    /// Three-way prompt: sign in, sign up, or not now.
    /// </summary>
    Task<SignInPromptChoice> PromptSignInAsync(bool expired);

    /// <summary>
    /// Tells the person there is no subscription.
    /// </summary>
    Task<bool> PromptNoSubscriptionAsync();

    /// <summary>
    /// Waiting screen while the browser is open; disposing it closes the screen.
    /// </summary>
    IDisposable ShowSignInWaiting(Action cancel);

    /// <summary>
    /// Open the signup page in the browser.
    /// </summary>
    Task OpenSignupAsync();
}
