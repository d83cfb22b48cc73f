namespace Eldalia.Core.CloudBackup;

public interface ILicenseProvider
{
    /// <summary>
    /// The license text, or null when there is none.
    /// </summary>
    ValueTask<string?> GetLicenseAsync(CancellationToken cancellationToken = default);
}
