namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>Asks for the password an exported Aegis vault is encrypted with.</summary>
public sealed class CreateAegisPasswordDialog : FormDialog
{
    private readonly PasswordBox _password;

    public CreateAegisPasswordDialog() : base("Export Aegis vault",
        "Choose a password to encrypt the exported vault. You'll need it to import the file again.", "Export")
    {
        _password = Add(new PasswordBox { Header = "Password" });
    }

    public string Password => _password.Password;
}
