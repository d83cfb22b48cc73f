namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>
/// The outcome the user picked on the welcome dialog.
/// </summary>
public enum WelcomeChoice
{
    /// <summary>
    /// Closed it, or chose "Not now" — carry on without signing in.
    /// </summary>
    Skip,

    /// <summary>
    /// Sign in with an existing account.
    /// </summary>
    SignIn,

    /// <summary>
    /// Open the signup page.
    /// </summary>
    SignUp,
}
