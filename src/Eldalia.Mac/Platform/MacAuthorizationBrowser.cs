using AppKit;
using Foundation;
using Eldalia.Core.Licensing;

namespace Eldalia.Mac.Platform;

// The cloud-licence sign-in browser: opens the default browser, and as soon as the loopback
// receives the redirect, brings the app forward again.
public sealed class MacAuthorizationBrowser : LoopbackAuthorizationBrowser
{
    protected override Task OpenBrowserAsync(Uri url)
    {
        bool opened = NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(url.AbsoluteUri));
        Console.Error.WriteLine($"[sign-in] open browser -> {opened}: {url.GetLeftPart(UriPartial.Path)}");
        if (!opened)
        {
            throw new IOException("The browser could not be opened.");
        }
        return Task.CompletedTask;
    }

    protected override void OnRedirectReceived()
        => MainThread.Post(() => NSApplication.SharedApplication.Activate());
}
