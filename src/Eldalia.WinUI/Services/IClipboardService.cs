using Windows.ApplicationModel.DataTransfer;

namespace Eldalia.WinUI.Services;

/// <summary>
/// Abstraction over <see cref="Clipboard"/>.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Places plain text on the clipboard.
    /// </summary>
    /// <param name="text">Text to copy.</param>
    void SetText(string text);

    /// <summary>
    /// Registers <paramref name="provider"/> as the clipboard's deferred text source.
    /// </summary>
    /// <param name="provider">Returns the code to deliver.</param>
    void SetTextProvider(Func<string> provider);
}
