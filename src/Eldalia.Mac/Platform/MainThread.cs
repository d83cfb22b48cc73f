using AppKit;
using Foundation;

namespace Eldalia.Mac.Platform;

/// <summary>Runs a callback on the AppKit thread.</summary>
public static class MainThread
{
    public static void Post(Action action)
    {
        if (NSThread.IsMain)
            action();
        else
            NSApplication.SharedApplication.BeginInvokeOnMainThread(action);
    }
}
