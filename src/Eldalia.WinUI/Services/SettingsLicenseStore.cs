using Eldalia.Core.Licensing;

namespace Eldalia.WinUI.Services;

/// <summary>
/// Licence token persisted through <see cref="SettingsStore"/>.
/// </summary>
public sealed class SettingsLicenseStore : ILicenseStore
{
    public string? Load() => SettingsStore.License;

    public void Save(string license) => SettingsStore.License = license;

    public void Clear() => SettingsStore.License = null;
}
