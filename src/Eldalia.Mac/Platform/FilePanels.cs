using AppKit;

namespace Eldalia.Mac.Platform;

// NSOpenPanel / NSSavePanel, filtered by filename extension. They run as a sheet on the front
// window, or as a modal when there is none.
public static class FilePanels
{
    public static async Task<string?> PickOpenAsync(params string[] extensions)
    {
        using NSOpenPanel panel = NSOpenPanel.OpenPanel;
        panel.CanChooseDirectories = false;
        panel.AllowsMultipleSelection = false;
        panel.AllowedFileTypes = extensions;
        return await RunAsync(panel) ? panel.Url?.Path : null;
    }

    public static async Task<string?> PickSaveAsync(string suggestedName, string extension)
    {
        using NSSavePanel panel = NSSavePanel.SavePanel;
        panel.NameFieldStringValue = suggestedName;
        panel.AllowedFileTypes = [extension];
        return await RunAsync(panel) ? panel.Url?.Path : null;
    }

    // Sheet form, like Dialogs.RunAsync.
    private static Task<bool> RunAsync(NSSavePanel panel)
    {
        NSWindow? window = Dialogs.FrontWindow;
        if (window is null)
        {
            return Task.FromResult(panel.RunModal() == 1);
        }

        TaskCompletionSource<bool> result = new();
        panel.BeginSheet(window, response => result.TrySetResult(response == 1));
        return result.Task;
    }
}
