namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>Asks for an encrypted Aegis vault's password.</summary>
public sealed class AegisUnlockDialog : FormDialog
{
    private readonly PasswordBox _password;

    public AegisUnlockDialog() : base("Unlock Aegis vault", "Enter the vault's password.", "Unlock")
    {
        _password = Add(new PasswordBox { Header = "Password" });
    }

    public string Password => _password.Password;
}
