using Windows.Storage;

namespace Eldalia.WinUI.Services;

/// <summary>
/// Abstraction over picking files to open/save.
/// </summary>
public interface IFilePickerService
{
    /// <summary>
    /// Shows an open-file picker filtered to the given file types (e.g. ".txt", ".json").
    /// </summary>
    /// <param name="fileTypes">File extensions to filter by.</param>
    /// <returns>The chosen file, or null if cancelled.</returns>
    Task<StorageFile?> PickOpenAsync(params string[] fileTypes);

    /// <summary>
    /// Shows a save-file picker.
    /// </summary>
    /// <param name="suggestedName">Default file name.</param>
    /// <param name="typeLabel">Display name of the file type filter.</param>
    /// <param name="extension">File extension (e.g. ".txt").</param>
    /// <returns>The chosen destination, or null if cancelled.</returns>
    Task<StorageFile?> PickSaveAsync(string suggestedName, string typeLabel, string extension);
}
