/*
 * Starts AppKit with AppDelegate handling the app's launch and lifecycle events.
 */
using AppKit;

class Program
{
    static void Main(string[] args)
    {
        NSApplication.Init();
        NSApplication.SharedApplication.Delegate = new Eldalia.Mac.AppDelegate();
        NSApplication.Main(args);
    }
}
