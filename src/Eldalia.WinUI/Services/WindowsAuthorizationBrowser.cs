using Eldalia.Core.Licensing;
using Windows.System;

namespace Eldalia.WinUI.Services;

/// <summary>
/// Opens the licence callback in the system browser on Windows.
/// </summary>
public sealed class WindowsAuthorizationBrowser : LoopbackAuthorizationBrowser
{
    protected override async Task OpenBrowserAsync(Uri url)
    {
        if (!await Launcher.LaunchUriAsync(url))
            throw new IOException("The browser could not be opened.");
    }
}
