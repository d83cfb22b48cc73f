namespace Eldalia.Core.Services;

/// <summary>
/// Where the app keeps its data.
/// </summary>
public interface IAppDataFolder
{
    /// <summary>
    /// Full path of the app's data folder.
    /// </summary>
    string Path { get; }
}
