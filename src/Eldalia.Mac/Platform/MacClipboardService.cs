/*
 * Puts lazily rendered text on the general pasteboard. Rather than storing a string, it registers
 * a provider that AppKit calls for the plain-string type, and the provider runs the supplied
 * function to produce the text.
 */
using AppKit;
using Eldalia.Core;

namespace Eldalia.Mac.Platform;

/// <summary>Serves clipboard text through a pasteboard data provider, so the text is rendered
/// afresh for every paste.</summary>
public sealed class MacClipboardService : IClipboardService
{
    /// <summary>
    /// Holds the most recent provider, so the managed object stays referenced while the pasteboard
    /// item may still call it.
    /// </summary>
    private TextProvider? _current;

    public void SetTextProvider(Func<string> provider)
    {
        _current = new TextProvider(provider);
        var item = new NSPasteboardItem();
        item.SetDataProviderForTypes(_current, [(string)NSPasteboard.NSPasteboardTypeString]);
        var pasteboard = NSPasteboard.GeneralPasteboard;
        // AppKit requires ClearContents before WriteObjects to claim the pasteboard.
        pasteboard.ClearContents();
        pasteboard.WriteObjects([item]);
    }

    internal sealed class TextProvider(Func<string> render) : NSPasteboardItemDataProvider
    {
        public override void ProvideDataForType(NSPasteboard pasteboard, NSPasteboardItem item, string type)
            => item.SetStringForType(render(), type);
    }
}
