namespace Eldalia.WinUI;

using System.IO;

using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

using Eldalia.WinUI.Services;

using global::Windows.Graphics;
using global::Windows.UI;

/// <summary>
/// The single host window. The window size is restored from (and saved back
/// to) settings.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        this.InitializeComponent();

        // Default window title.
        this.Title = "Eldalia";

        // Use the application icon when it is shipped next to the executable.
        string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath))
        {
            this.AppWindow.SetIcon(iconPath);
        }

        // Restore the size the window was closed at.
        this.AppWindow.Resize(new SizeInt32(SettingsStore.WindowWidth, SettingsStore.WindowHeight));
        this.AppWindow.Closing += this.OnClosing;

        // Brand the title bar: Forest Night deep background, Fern Green accents,
        // so the window reads as branded software instead of a stock window.
        ApplyBrandTitleBar();
    }

    /// <summary>
    /// Paints the caption bar with the brand palette. The title/caption
    /// buttons are drawn by the system, so this is the supported way to make the
    /// window's chrome feel deliberate rather than off-the-shelf.
    /// </summary>
    private void ApplyBrandTitleBar()
    {
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        var forest = Color.FromArgb(0xFF, 0x17, 0x30, 0x1D);     // Forest Night
        var fern = Color.FromArgb(0xFF, 0x5A, 0x9F, 0x63);       // Fern Green
        var hover = Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF);      // faint highlight
        var pressed = Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF);

        var tb = this.AppWindow.TitleBar;
        tb.BackgroundColor = forest;
        tb.InactiveBackgroundColor = forest;
        tb.ForegroundColor = Microsoft.UI.Colors.White;
        tb.InactiveForegroundColor = fern;
        tb.ButtonBackgroundColor = forest;
        tb.ButtonInactiveBackgroundColor = forest;
        tb.ButtonForegroundColor = Microsoft.UI.Colors.White;
        tb.ButtonInactiveForegroundColor = fern;
        tb.ButtonHoverBackgroundColor = hover;
        tb.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
        tb.ButtonPressedBackgroundColor = pressed;
        tb.ButtonPressedForegroundColor = Microsoft.UI.Colors.White;
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        SettingsStore.WindowWidth = sender.Size.Width;
        SettingsStore.WindowHeight = sender.Size.Height;
    }
}
