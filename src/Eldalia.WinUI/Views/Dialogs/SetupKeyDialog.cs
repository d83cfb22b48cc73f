/*
 * Collects the issuer, the account, a base32 setup key and a note for a new pad, and stays open on
 * Save until the first three are non-empty.
 */
namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>A pad from a service's setup page: issuer, account and setup key are required.</summary>
public sealed class SetupKeyDialog : FormDialog
{
    private readonly TextBox _issuer, _account, _key, _note;

    public SetupKeyDialog() : base("Add from setup key", "Enter the details from the service's setup page.", "Save")
    {
        _issuer = Add(new TextBox { Header = "Issuer name" });
        _account = Add(new TextBox { Header = "Account name" });
        _key = Add(new TextBox { Header = "Setup key (base32)" });
        _note = Add(new TextBox { Header = "Note" });
    }

    public string IssuerName => _issuer.Text.Trim();
    public string AccountName => _account.Text.Trim();
    /// <summary>
    /// Only spaces are dropped, so a key copied in groups like "JBSW Y3DP" becomes "JBSWY3DP",
    /// while tabs or line breaks remain.
    /// </summary>
    public string SetupKey => _key.Text.Replace(" ", string.Empty);
    public string Note => _note.Text;

    /// <summary>
    /// Checks the cleaned properties, so a key of only spaces counts as empty, but nothing here
    /// checks that the key is valid base32.
    /// </summary>
    protected override string? Validate() =>
        IssuerName.Length == 0 || AccountName.Length == 0 || SetupKey.Length == 0
            ? "Issuer, account name and setup key are required."
            : null;
}
