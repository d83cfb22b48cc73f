/*
 * Turns the PNG bytes of a pad's QR code into a 260-pixel image above a warning, with a Done
 * button. The constructor is private, so callers go through CreateAsync, which decodes the PNG
 * before the dialog is built.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace Eldalia.WinUI.Views.Dialogs;

/// <summary>Shows a pad's otpauth QR code.</summary>
public sealed class QrExportDialog : ContentDialog
{
    private QrExportDialog(string title, BitmapImage image)
    {
        Title = title;
        Content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new Image { Source = image, Width = 260, Height = 260 },
                new TextBlock
                {
                    Text = "Scan this with another authenticator. Anyone who sees it can generate your codes.",
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 260,
                },
            },
        };
        CloseButtonText = "Done";
    }

    public static async Task<QrExportDialog> CreateAsync(string title, byte[] png)
    {
        using var stream = new InMemoryRandomAccessStream();
        // Writing leaves the stream positioned at its end.
        await stream.WriteAsync(png.AsBuffer());
        // Rewinding to 0 lets SetSourceAsync read the PNG from its first byte.
        stream.Seek(0);
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return new QrExportDialog(title, image);
    }
}
