using Eldalia.Core.CloudBackup;

namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>The current cloud password and a new one, checked by <see cref="CloudPasswordPolicy"/>.</summary>
public sealed class CloudChangePasswordDialog : FormDialog
{
    private readonly PasswordBox _old, _new, _confirm;

    public CloudChangePasswordDialog() : base("Change cloud password", "Your new password needs at least 12 characters.", "Change")
    {
        _old = Add(new PasswordBox { Header = "Current cloud password" });
        _new = Add(new PasswordBox { Header = "New cloud password" });
        _confirm = Add(new PasswordBox { Header = "Confirm new password" });
    }

    public string OldPassword => _old.Password;
    public string NewPassword => _new.Password;

    protected override string? Validate() =>
        CloudPasswordPolicy.ValidateExisting(_old.Password) ?? CloudPasswordPolicy.ValidateNew(_new.Password, _confirm.Password);
}
