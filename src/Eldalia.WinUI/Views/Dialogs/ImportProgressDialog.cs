/*
 * Shows a caption over a progress bar and sets no button text, so whoever shows the dialog must
 * also hide it. ShowIndeterminate switches the bar to endless motion, and ReportProgress switches
 * it back to fill done out of total; for example, 3 of 12 fills a quarter.
 */
namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>Progress over work with no buttons: a spinner-like bar, or done of total.</summary>
public sealed class ImportProgressDialog : ContentDialog
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar _bar = new() { MinWidth = 320 };

    public ImportProgressDialog(string title)
    {
        Title = title;
        Content = new StackPanel { Spacing = 12, Children = { _text, _bar } };
    }

    public void ShowIndeterminate(string text)
    {
        _text.Text = text;
        _bar.IsIndeterminate = true;
    }

    public void ReportProgress(int done, int total, string text)
    {
        _text.Text = text;
        _bar.IsIndeterminate = false;
        _bar.Maximum = total;
        _bar.Value = done;
    }
}
