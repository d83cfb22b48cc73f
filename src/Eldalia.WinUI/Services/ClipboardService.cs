/*
 * Puts text on the clipboard, either at once or through a provider that the clipboard calls only
 * when the text is actually requested.
 */
using Windows.ApplicationModel.DataTransfer;

namespace Eldalia.WinUI.Services;

public sealed class ClipboardService : IClipboardService
{
    public void SetText(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    public void SetTextProvider(Func<string> provider)
    {
        var package = new DataPackage();
        package.SetDataProvider(StandardDataFormats.Text, request =>
        {
            try
            {
                request.SetData(provider());
            }
            catch
            {
                // If the provider throws, the request gets empty text rather than a failure.
                request.SetData(string.Empty);
            }
        });
        Clipboard.SetContent(package);
    }
}
