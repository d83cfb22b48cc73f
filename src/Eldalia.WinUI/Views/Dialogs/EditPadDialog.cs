/*
 * Edits a pad's display name, its note and, for HOTP pads only, its counter, inside a FormDialog
 * whose primary button runs Validate before it closes. The fields are filled from the pad on
 * construction, and ApplyTo writes them back.
 */
using Eldalia.Core.Models;

namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>Changes how a pad is shown: its display name, its note, and a counter-based pad's counter.</summary>
public sealed class EditPadDialog : FormDialog
{
    private readonly TextBox _name, _note;
    private readonly TextBox? _counter;

    public EditPadDialog(OtpPad pad) : base("Edit one-time pad", "Change how this pad is shown.", "Save")
    {
        _name = Add(new TextBox { Header = "Account name", Text = pad.AccountNameDisplay });
        _note = Add(new TextBox { Header = "Note", Text = pad.Note });
        if (pad.Type == OtpType.Hotp)
        {
            _counter = Add(new TextBox { Header = "Counter", Text = pad.Counter.ToString() });
        }
    }

    public void ApplyTo(OtpPad pad)
    {
        // The display name is trimmed, but the note is stored exactly as typed.
        pad.AccountNameDisplay = _name.Text.Trim();
        pad.Note = _note.Text;
        if (_counter is not null)
        {
            // Validate has already checked this text with long.TryParse, so Parse throws only if
            // ApplyTo runs on a dialog that never passed Validate.
            pad.Counter = long.Parse(_counter.Text);
        }
    }

    /// <summary>
    /// The first failing check wins: first a blank or whitespace-only name, then, only when the
    /// counter box exists, text that is not a long, such as "3a" or "9223372036854775808".
    /// </summary>
    protected override string? Validate() =>
        string.IsNullOrWhiteSpace(_name.Text) ? "Account name is required."
        : _counter is not null && !long.TryParse(_counter.Text, out _) ? "Counter must be a number."
        : null;
}
