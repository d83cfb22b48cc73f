/*
 * Keeps the ordered list of OTP pads in memory, together with per-issuer display-name overrides
 * and deletion tombstones, and mirrors them to three JSON files in the app data folder. Secrets
 * never go into those files; they live in the secret store under each pad's SecretKey. LoadAsync
 * rebuilds all state from the files, and each mutating method changes memory first, then rewrites
 * the affected files, then raises Changed. Sync takes two steps: CreateSyncSnapshot exports pads
 * with secrets, tombstones and the order timestamp, and ApplySyncAsync applies a merged snapshot
 * against the basis it came from. Remote changes are applied only where nothing has changed
 * locally since that basis.
 */
using System.Text.Json;
using Eldalia.Core.Models;
using Eldalia.Core.Sync;

namespace Eldalia.Core.Services;

public sealed class PadRepository : IPadRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const string PadsFileName = "pads.json";
    private const string IssuersFileName = "issuers.json";
    private const string SyncFileName = "sync.json";

    /// <summary>
    /// List order is the display order and is persisted as-is; pads are matched by SecretKey
    /// throughout.
    /// </summary>
    private readonly List<OtpPad> _pads = [];
    private readonly Dictionary<string, string> _issuerDisplayNames = [];
    /// <summary>
    /// Tombstones: SecretKey to deletion time in Unix milliseconds, used by sync to spread
    /// deletions.
    /// </summary>
    private readonly Dictionary<string, long> _deleted = [];
    private readonly ISecretStore _secretStore;
    /// <summary>
    /// Set once pruning has started, so it runs at most once per repository instance.
    /// </summary>
    private bool _pruned;
    /// <summary>
    /// Volatile because PruneOrphanedSecretsAsync reads it while AddRangeAsync's batch may be
    /// running on a worker thread.
    /// </summary>
    private volatile bool _mutatingInBackground;
    private readonly IAppDataFolder _folder;
    private readonly TimeProvider _time;
    /// <summary>
    /// Unix ms of the last reorder, either local or adopted from a merge; 0 means never reordered.
    /// ApplySyncAsync compares it with the basis to decide whether to take the remote order.
    /// </summary>
    private long _orderModified;

    public PadRepository(ISecretStore secretStore, IAppDataFolder folder, TimeProvider? time = null)
    {
        _secretStore = secretStore;
        _folder = folder;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// All timestamps here use Unix milliseconds from the injected TimeProvider, so tests can pin
    /// them.
    /// </summary>
    private long Now => _time.GetUtcNow().ToUnixTimeMilliseconds();

    public IReadOnlyList<OtpPad> Pads => _pads;

    public event EventHandler? Changed;

    private string FolderPath => _folder.Path;

    public async Task LoadAsync()
    {
        // Clearing first makes this a full reload; a missing file leaves its part empty, and a
        // malformed one throws after the state has already been cleared.
        _pads.Clear();
        _issuerDisplayNames.Clear();
        _deleted.Clear();
        _orderModified = 0;

        var padsFile = Path.Combine(FolderPath, PadsFileName);
        if (File.Exists(padsFile))
        {
            var json = await File.ReadAllTextAsync(padsFile);
            var loaded = JsonSerializer.Deserialize<List<OtpPad>>(json);
            if (loaded != null)
            {
                _pads.AddRange(loaded);
            }
        }

        var issuersFile = Path.Combine(FolderPath, IssuersFileName);
        if (File.Exists(issuersFile))
        {
            var json = await File.ReadAllTextAsync(issuersFile);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (loaded != null)
            {
                foreach (var (issuer, displayName) in loaded)
                {
                    _issuerDisplayNames[issuer] = displayName;
                }
            }
        }

        var syncFile = Path.Combine(FolderPath, SyncFileName);
        if (File.Exists(syncFile))
        {
            var json = await File.ReadAllTextAsync(syncFile);
            var loaded = JsonSerializer.Deserialize<SyncState>(json);
            if (loaded != null)
            {
                foreach (var (secretKey, deletedAt) in loaded.Deleted)
                {
                    _deleted[secretKey] = deletedAt;
                }

                _orderModified = loaded.OrderModified;
            }
        }

        // Raised even when no files existed, so listeners always see the reloaded state.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddAsync(OtpPad pad, string secret)
    {
        Upsert(pad, secret);
        await PersistPadsAsync();
        // Sync state is rewritten too, because Upsert may have removed a tombstone.
        await PersistSyncStateAsync();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddRangeAsync(IReadOnlyList<(OtpPad Pad, string Secret)> items,
        IProgress<int>? progress = null)
    {
        // Set before the worker starts, so a prune running meanwhile sees the list as incomplete.
        _mutatingInBackground = true;
        try
        {
            // Keyring writes are synchronous native calls; keep them off the UI thread so
            // a batch import doesn't freeze the view. Repository state is only touched here
            // and afterwards on the UI thread — never concurrently.
            await Task.Run(() =>
            {
                var count = 0;
                foreach (var (pad, secret) in items)
                {
                    Upsert(pad, secret);
                    // Reports the running count, 1 through items.Count.
                    progress?.Report(++count);
                }
            });
        }
        finally
        {
            _mutatingInBackground = false;
        }

        // Files are written once for the whole batch, not once per item.
        await PersistPadsAsync();
        await PersistSyncStateAsync();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces the pad with the same SecretKey or appends it. A nonzero ModifiedAt is kept, so
    /// imported timestamps survive. Clearing the tombstone means re-adding a deleted key brings it
    /// back.
    /// </summary>
    private void Upsert(OtpPad pad, string secret)
    {
        // Local entries default the specific display name to the account name.
        if (string.IsNullOrEmpty(pad.AccountNameDisplay))
        {
            pad.AccountNameDisplay = pad.AccountName;
        }

        if (pad.ModifiedAt == 0)
        {
            pad.ModifiedAt = Now;
        }

        _deleted.Remove(pad.SecretKey);
        _secretStore.Save(pad.SecretKey, secret);

        // A replaced pad keeps its position; a new pad goes to the end.
        var index = _pads.FindIndex(p => p.SecretKey == pad.SecretKey);
        if (index >= 0)
        {
            _pads[index] = pad;
        }
        else
        {
            _pads.Add(pad);
        }
    }

    public async Task MoveAsync(int from, int to)
    {
        // Out-of-range or same-index moves return without persisting or raising Changed.
        if (from < 0 || from >= _pads.Count || to < 0 || to >= _pads.Count || from == to)
        {
            return;
        }

        // With A,B,C, MoveAsync(0,2) removes A to get B,C, then inserts at 2 to get B,C,A; 'to'
        // indexes the list after the removal.
        var pad = _pads[from];
        _pads.RemoveAt(from);
        _pads.Insert(to, pad);
        _orderModified = Now;

        await PersistPadsAsync();
        await PersistSyncStateAsync();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the pads file is rewritten, since tombstones and order don't change; pads not in the
    /// list are ignored.
    /// </summary>
    public async Task SaveAsync(OtpPad pad)
    {
        if (!_pads.Contains(pad))
        {
            return;
        }

        // Bumping ModifiedAt marks a local edit, which stops ApplySyncAsync from overwriting or
        // deleting this pad based on an older basis.
        pad.ModifiedAt = Now;
        await PersistPadsAsync();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveAsync(OtpPad pad)
    {
        _pads.Remove(pad);
        _secretStore.Delete(pad.SecretKey);
        // The tombstone is recorded even if the pad wasn't in the list.
        _deleted[pad.SecretKey] = Now;

        await PersistPadsAsync();
        await PersistSyncStateAsync();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public string? GetSecret(OtpPad pad)
    {
        return _secretStore.TryGet(pad.SecretKey);
    }

    public async Task PruneOrphanedSecretsAsync()
    {
        // Runs once per session. While a background mutation is in flight the pad list is
        // incomplete, and the scan could take live secrets for orphans; skip.
        if (_pruned || _mutatingInBackground)
        {
            return;
        }

        // Set before the await, so a second call made during the scan returns at once.
        _pruned = true;

        // Reading the store's key directory is a synchronous native read; a large store
        // is slow enough to hitch startup, so keep it off the UI thread.
        var keys = await Task.Run(_secretStore.ListKeys);
        // The flag is checked again because a batch import may have started during the await.
        if (keys.Count == 0 || _mutatingInBackground)
        {
            return;
        }

        foreach (var orphan in OrphanSecretFinder.Find(keys, _pads))
        {
            _secretStore.Delete(orphan);
        }
    }

    public string GetIssuerDisplayName(string issuer)
    {
        // Without an override, the issuer string itself is shown.
        return _issuerDisplayNames.TryGetValue(issuer, out var displayName) ? displayName : issuer;
    }

    public async Task SetIssuerDisplayNameAsync(string issuer, string? displayName)
    {
        // An empty name (or one identical to the key) clears the override.
        if (string.IsNullOrWhiteSpace(displayName) || displayName == issuer)
        {
            _issuerDisplayNames.Remove(issuer);
        }
        else
        {
            _issuerDisplayNames[issuer] = displayName;
        }

        var file = Path.Combine(FolderPath, IssuersFileName);
        // Issuer names aren't part of sync snapshots, so only this file is rewritten.
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(_issuerDisplayNames, JsonOptions));
        Changed?.Invoke(this, EventArgs.Empty);
    }


    /// <summary>
    /// Pads whose secret is missing or empty are left out. Pads go in via Clone and the tombstones
    /// into a new dictionary, so the snapshot shares no collection with the repository.
    /// </summary>
    public SyncSnapshot CreateSyncSnapshot()
    {
        var items = new List<SyncPad>();
        foreach (var pad in _pads)
        {
            var secret = _secretStore.TryGet(pad.SecretKey);
            if (secret is { Length: > 0 })
            {
                items.Add(new SyncPad(pad.Clone(), secret));
            }
        }

        return new SyncSnapshot
        {
            Pads = items,
            Deleted = new Dictionary<string, long>(_deleted),
            OrderModified = _orderModified,
        };
    }

    public async Task ApplySyncAsync(SyncSnapshot merged, SyncSnapshot basis)
    {
        // ToDictionary throws if the basis holds two pads with the same SecretKey.
        var baseIndex = basis.Pads.ToDictionary(p => p.Pad.SecretKey);
        var changed = false;

        // The merge has already resolved add-versus-delete; enact it.
        foreach (var key in merged.Deleted.Keys)
        {
            var local = _pads.FirstOrDefault(p => p.SecretKey == key);
            // A pad is deleted only if it is still as it was in the basis. With basis ModifiedAt
            // 100 and a local edit at 250, the pad stays; a pad absent from the basis also stays.
            if (local is not null &&
                baseIndex.TryGetValue(key, out var b) &&
                local.ModifiedAt == b.Pad.ModifiedAt)
            {
                _pads.Remove(local);
                _secretStore.Delete(key);
                changed = true;
            }
        }

        foreach (var remote in merged.Pads)
        {
            var key = remote.Pad.SecretKey;
            var local = _pads.FirstOrDefault(p => p.SecretKey == key);

            if (local is null)
            {
                // The secret is saved before the pad is listed. The merged pad object itself is
                // added, not a copy.
                _secretStore.Save(key, remote.Secret);
                _pads.Add(remote.Pad);
                changed = true;
                continue;
            }

            // Skipped when the pad wasn't in the basis, was edited locally since, or when the
            // remote matches the basis state (local metadata with the basis secret).
            if (!baseIndex.TryGetValue(key, out var b) ||
                local.ModifiedAt != b.Pad.ModifiedAt ||
                SyncSnapshot.SamePad(new SyncPad(local, b.Secret), remote))
            {
                continue;
            }

            // The secret store is written only when the secret actually changed.
            if (b.Secret != remote.Secret)
            {
                _secretStore.Save(key, remote.Secret);
            }

            // Updates in place, so the same object stays in the list.
            local.CopyFrom(remote.Pad);
            changed = true;
        }

        foreach (var (key, modifiedAt) in merged.Deleted)
        {
            // Keeps the later time per key: local 500 against merged 400 stays 500.
            if (!_deleted.TryGetValue(key, out var existing) || existing < modifiedAt)
            {
                _deleted[key] = modifiedAt;
                changed = true;
            }
        }

        // The merged order is adopted only if there has been no local reorder since the basis and
        // the merged order timestamp differs.
        if (_orderModified == basis.OrderModified && merged.OrderModified != _orderModified)
        {
            var position = merged.Pads.Select((p, i) => (p.Pad.SecretKey, i))
                .ToDictionary(x => x.SecretKey, x => x.i);
            // Sorts by index in merged.Pads; pads missing from it get int.MaxValue and, because
            // OrderBy is stable, keep their relative order at the end. Merged B,A with local A,B,C
            // gives B,A,C.
            var reordered = _pads.OrderBy(p => position.GetValueOrDefault(p.SecretKey, int.MaxValue)).ToList();
            _pads.Clear();
            _pads.AddRange(reordered);
            _orderModified = merged.OrderModified;
            changed = true;
        }

        // If nothing changed, there are no writes and no event.
        if (changed)
        {
            await PersistPadsAsync();
            await PersistSyncStateAsync();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task PersistSyncStateAsync()
    {
        var file = Path.Combine(FolderPath, SyncFileName);
        var state = new SyncState
        {
            Deleted = new Dictionary<string, long>(_deleted),
            OrderModified = _orderModified,
        };
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(state, JsonOptions));
    }

    private async Task PersistPadsAsync()
    {
        var file = Path.Combine(FolderPath, PadsFileName);
        var json = JsonSerializer.Serialize(_pads, JsonOptions);
        await File.WriteAllTextAsync(file, json);
    }

    /// <summary>
    /// Shape of sync.json: tombstones plus the order timestamp.
    /// </summary>
    private sealed class SyncState
    {
        public Dictionary<string, long> Deleted { get; set; } = [];
        public long OrderModified { get; set; }
    }
}
