/*
 * Shows the first-run text about Cloud Backup in a scrolling text block and records which of its
 * three buttons closed the dialog. Callers read Choice after the dialog returns.
 */
namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>The first-run welcome: sign in, sign up, or skip for now.</summary>
public sealed class WelcomeDialog : ContentDialog
{
    public WelcomeDialog()
    {
        Title = "Never lose your codes";
        Content = new ScrollViewer
        {
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text =
                    "Eldalia keeps your one-time pads on this PC, locked behind Windows Hello. "
                    + "Cloud Backup adds a safety net and keeps every device in step: add a pad on one device and it appears on the others, "
                    + "and if you lose or replace your PC you get every pad back.\n\n"
                    + "Private by design. Your pads are encrypted on this device with a cloud password only you know, "
                    + "before anything is uploaded. We can't read them.\n\n"
                    + "Automatic sync. Pads, edits, deletions and their order sync between your devices on their own. Set up a new device, sign in, and everything is there.\n\n"
                    + "$10 USD per year. One simple subscription — no tiers, no ads.\n\n"
                    + "You can turn this on any time from Cloud Backup.",
            },
        };
        PrimaryButtonText = "Sign in";
        SecondaryButtonText = "Sign up — $10/year";
        CloseButtonText = "Skip for now";
        // Pressing Enter chooses Sign in.
        DefaultButton = ContentDialogButton.Primary;
        // Only the primary and secondary buttons write Choice. Skip for now, Escape or any other
        // close leaves the value set at construction.
        PrimaryButtonClick += (_, _) => Choice = WelcomeChoice.SignIn;
        SecondaryButtonClick += (_, _) => Choice = WelcomeChoice.SignUp;
    }

    /// <summary>
    /// Starts as Skip, so a dialog closed by any route other than the two handlers reports
    /// skipping. The private setter keeps those handlers as the only writers.
    /// </summary>
    public WelcomeChoice Choice { get; private set; } = WelcomeChoice.Skip;
}
