/*
 * Keeps each OTP seed as a credential whose user name is the key, under one fixed resource name.
 * Failed vault lookups become null, a no-op or an empty list instead of exceptions.
 */
using Windows.Security.Credentials;
using Eldalia.Core.Services;

namespace Eldalia.WinUI.Services;

/// <summary>
/// OTP seeds kept in the Windows Credential Manager vault. One
/// PasswordCredential per key, all under the app's resource name.
/// </summary>
public sealed class PasswordVaultSecretStore : ISecretStore
{
    private const string ResourceName = "com.quanotec.eldalia";

    private readonly PasswordVault _vault = new();

    /// <summary>
    /// Delete ignores a key that is not stored yet, so the first save of a key goes straight to
    /// Add.
    /// </summary>
    public void Save(string key, string secret)
    {
        Delete(key); // keep a single credential per key
        _vault.Add(new PasswordCredential(ResourceName, key, secret));
    }

    public string? TryGet(string key)
    {
        try
        {
            var credential = _vault.Retrieve(ResourceName, key);
            credential.RetrievePassword();
            return credential.Password;
        }
        catch
        {
            return null;
        }
    }

    public void Delete(string key)
    {
        try
        {
            var credential = _vault.Retrieve(ResourceName, key);
            _vault.Remove(credential);
        }
        catch
        {
        }
    }

    public IReadOnlyList<string> ListKeys()
    {
        try
        {
            // Keys are the credentials' user names, and blank names are dropped. A failed lookup,
            // such as when nothing is stored, returns an empty list.
            return _vault.FindAllByResource(ResourceName)
                .Select(credential => credential.UserName)
                .Where(key => !string.IsNullOrEmpty(key))
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
