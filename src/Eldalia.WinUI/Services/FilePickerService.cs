/*
 * Shows open and save file pickers that start in Downloads, binds each to the main window handle
 * just before showing it, and returns the chosen file, or null if the user cancels.
 */
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Eldalia.WinUI.Services;

/// <summary>
/// WinUI 3 pickers are HWND-bound: each picker instance must first be
/// initialized with the main window handle or WinRT refuses to launch it.
/// </summary>
public sealed class FilePickerService : IFilePickerService
{
    public async Task<StorageFile?> PickOpenAsync(params string[] fileTypes)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.Downloads,
            ViewMode = PickerViewMode.List,
        };
        foreach (var type in fileTypes)
            picker.FileTypeFilter.Add(type);
        // The open picker does not accept an empty filter list, so a call with no file types falls
        // back to showing every file.
        if (picker.FileTypeFilter.Count == 0)
            picker.FileTypeFilter.Add("*");

        InitializeWithWindow(picker);
        return await picker.PickSingleFileAsync();
    }

    public async Task<StorageFile?> PickSaveAsync(
        string suggestedName, string typeLabel, string extension)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.Downloads,
            SuggestedFileName = suggestedName,
        };
        // The save dialog offers this single label and extension pair as its only type choice, for
        // example "Text" with ".txt".
        picker.FileTypeChoices.Add(typeLabel, new List<string> { extension });

        InitializeWithWindow(picker);
        return await picker.PickSaveFileAsync();
    }

    private static void InitializeWithWindow(object picker)
    {
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
    }
}
