namespace Eldalia.Core.Services;

/// <summary>
/// Where an app keeps its secrets.
/// </summary>
public interface ISecretStore
{
    void Save(string key, string secret);
    
    /// <summary>
    /// The secret for the key, or null when there is none.
    /// </summary>
    string? TryGet(string key);

    void Delete(string key);

    IReadOnlyList<string> ListKeys();
}
