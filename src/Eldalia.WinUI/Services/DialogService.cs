using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Eldalia.WinUI.Services;

/// <summary>ContentDialog host that attaches to the main window's XamlRoot and themes to match it.</summary>
public sealed class DialogService : IDialogService
{
    public Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        Prepare(dialog);
        return dialog.ShowAsync().AsTask();
    }

    /// <summary>
    /// Attach a dialog to the app's XamlRoot and match the app theme. Dialogs
    /// rendered outside the visual tree cannot style themselves; an explicit
    /// <see cref="FrameworkElement.RequestedTheme"/> resolves their own resources,
    /// which makes light/dark switches apply reliably.
    /// </summary>
    public void Prepare(ContentDialog dialog)
    {
        dialog.XamlRoot = App.MainWindow.Content.XamlRoot;
        if (dialog.RequestedTheme == ElementTheme.Default &&
            App.MainWindow.Content is FrameworkElement content)
            dialog.RequestedTheme = content.RequestedTheme;
    }

    /// <summary>Simple OK-only message dialog.</summary>
    public Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog { Title = title, Content = message, CloseButtonText = "OK" };
        return ShowAsync(dialog);
    }
}
