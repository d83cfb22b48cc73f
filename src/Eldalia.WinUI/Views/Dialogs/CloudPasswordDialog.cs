using Eldalia.Core.CloudBackup;

namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>A new cloud password (typed twice) or the existing one, checked by <see cref="CloudPasswordPolicy"/>.</summary>
public sealed class CloudPasswordDialog : FormDialog
{
    private readonly PasswordBox _password;
    private readonly PasswordBox? _confirm;

    public CloudPasswordDialog(CloudPasswordMode mode, string primaryText) : base(
        mode == CloudPasswordMode.Create ? "Create cloud password" : "Cloud password",
        mode == CloudPasswordMode.Create
            ? "Choose a password of at least 12 characters. It encrypts your backup on this device and cannot be recovered if you forget it."
            : "Enter your cloud password.",
        primaryText)
    {
        _password = Add(new PasswordBox { Header = "Password" });
        if (mode == CloudPasswordMode.Create)
        {
            _confirm = Add(new PasswordBox { Header = "Confirm password" });
        }
    }

    public string Password => _password.Password;

    // Only a new password has a confirmation box.
    protected override string? Validate() => _confirm is null
        ? CloudPasswordPolicy.ValidateExisting(_password.Password)
        : CloudPasswordPolicy.ValidateNew(_password.Password, _confirm.Password);
}
