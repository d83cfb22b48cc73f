namespace Eldalia.Core.Licensing;

/// <summary>
/// Keeps the license text.
/// </summary>
public interface ILicenseStore
{
    string? Load();
    void Save(string license);
    void Clear();
}
