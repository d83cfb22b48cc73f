/*
 * Resolves the per-user Application Support directory through NSFileManager, adds an app-specific
 * subfolder and creates it, returning the full path.
 */
using Foundation;
using Eldalia.Core.Services;

namespace Eldalia.Mac.Platform;

/// <summary>Per-user support folder: ~/Library/Application Support/com.quanotec.eldalia.</summary>
public sealed class MacAppDataFolder : IAppDataFolder
{
    /// <summary>
    /// Create runs in the initializer, so building an instance resolves and creates the folder;
    /// CreateDirectory leaves an existing folder as it is.
    /// </summary>
    public string Path { get; } = Create();

    private static string Create()
    {
        var root = NSFileManager.DefaultManager.GetUrl(
            NSSearchPathDirectory.ApplicationSupportDirectory,
            NSSearchPathDomain.User,
            null,
            true,
            out _).Path!;
        var path = System.IO.Path.Combine(root, "com.quanotec.eldalia");
        Directory.CreateDirectory(path);
        return path;
    }
}
