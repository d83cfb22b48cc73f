namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>
/// A dialog holding a column of fields. The primary button keeps it open while
/// <see cref="Validate"/> names a problem, which is shown under the fields.
/// </summary>
public abstract class FormDialog : ContentDialog
{
    private readonly StackPanel _fields = new() { Spacing = 8, MinWidth = 320 };
    private readonly TextBlock _problem = new() { TextWrapping = TextWrapping.Wrap };

    protected FormDialog(string title, string message, string primaryText)
    {
        Title = title;
        PrimaryButtonText = primaryText;
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        _fields.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        _fields.Children.Add(_problem);
        Content = _fields;
        PrimaryButtonClick += (_, args) =>
        {
            _problem.Text = Validate() ?? string.Empty;
            args.Cancel = _problem.Text.Length > 0;
        };
    }

    /// <summary>Adds a field above the problem line.</summary>
    protected T Add<T>(T field) where T : UIElement
    {
        _fields.Children.Insert(_fields.Children.Count - 1, field);
        return field;
    }

    protected virtual string? Validate() => null;
}
