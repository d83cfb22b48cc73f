/*
 * Keeps named secrets in one JSON map file, where each value is the base64 of SecretCrypto output
 * under the key held by UnlockSession. Every public operation runs under one lock against an
 * in-memory map that is loaded on first use and then kept; writes mutate that map and rewrite the
 * whole file.
 */
using System.Text.Json;

namespace Eldalia.Core.Services;

/// <summary>
/// File-backed secret store: a single JSON file of name → encrypted secret in the app data folder,
/// encrypted with the unlocked vault key.
/// </summary>
public sealed class EncryptedFileSecretStore : ISecretStore
{
    private const string FileName = "secrets.json";

    private readonly UnlockSession _session;
    private readonly object _gate = new();
    private readonly IAppDataFolder _folder;
    /// <summary>
    /// Null until the first successful Load; after that, every call mutates this same dictionary,
    /// so the file is not reread.
    /// </summary>
    private Dictionary<string, string>? _entries;

    public EncryptedFileSecretStore(UnlockSession session, IAppDataFolder folder)
    {
        _session = session;
        _folder = folder;
    }

    private string FilePath => Path.Combine(_folder.Path, FileName);

    public void Save(string key, string secret)
    {
        // Saving while locked throws, whereas TryGet returns null and Delete and ListKeys work
        // without a key.
        var vaultKey = _session.Key ?? throw new InvalidOperationException("The secret store is locked.");
        lock (_gate)
        {
            var entries = Load();
            entries[key] = Convert.ToBase64String(SecretCrypto.Encrypt(vaultKey, key, secret));
            Persist(entries);
        }
    }

    public string? TryGet(string key)
    {
        var vaultKey = _session.Key;
        if (vaultKey is null)
        {
            return null;
        }

        lock (_gate)
        {
            return Load().TryGetValue(key, out var payload)
                ? SecretCrypto.TryDecrypt(vaultKey, key, Convert.FromBase64String(payload))
                : null;
        }
    }

    public void Delete(string key)
    {
        lock (_gate)
        {
            var entries = Load();
            if (entries.Remove(key))
            {
                Persist(entries);
            }
        }
    }

    public IReadOnlyList<string> ListKeys()
    {
        lock (_gate)
        {
            return [.. Load().Keys];
        }
    }

    private Dictionary<string, string> Load()
        => _entries ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
            : new();

    private void Persist(Dictionary<string, string> entries)
    {
        // The map is written to a sibling .tmp file and then moved over the target, so a write
        // that fails part-way leaves the previous file in place.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(entries));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
