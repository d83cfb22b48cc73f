namespace Eldalia.WinUI.Services;

/// <summary>
/// Shows <see cref="ContentDialog"/>s in the current window, since
/// <see cref="ContentDialog.ShowAsync()"/> only positions the dialog once it can find a XamlRoot.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Shows <paramref name="dialog"/> over the window's content.
    /// </summary>
    /// <param name="dialog">The dialog to show.</param>
    /// <returns>The user's choice (or <see cref="ContentDialogResult.None"/>).</returns>
    Task<ContentDialogResult> ShowAsync(ContentDialog dialog);

    /// <summary>
    /// Prepares <paramref name="dialog"/> so the caller can show it itself without awaiting it.
    /// </summary>
    /// <param name="dialog">The dialog about to be shown.</param>
    void Prepare(ContentDialog dialog);

    /// <summary>
    /// Convenience for an OK-only informational dialog.
    /// </summary>
    /// <param name="title">Dialog title.</param>
    /// <param name="message">Message body.</param>
    /// <returns>A task that completes when the user dismisses the dialog.</returns>
    Task ShowMessageAsync(string title, string message);
}
