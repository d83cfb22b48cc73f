using Eldalia.Core.Services;

namespace Eldalia.WinUI.Services;

/// <summary>
/// <see cref="IAppDataFolder"/> backed by this app's per-user local data folder.
/// </summary>
public sealed class WindowsAppDataFolder : IAppDataFolder
{
    /// <summary>
    /// The per-user local state folder owned by this app.
    /// </summary>
    public string Path => global::Windows.Storage.ApplicationData.Current.LocalFolder.Path;
}
