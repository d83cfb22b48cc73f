using Eldalia.Core.Models;
using Eldalia.Core.Sync;

namespace Eldalia.Core.Services;

/// <summary>
/// Persists pads and their secrets.
/// </summary>
public interface IPadRepository
{
    /// <summary>The loaded pads.</summary>
    IReadOnlyList<OtpPad> Pads { get; }

    /// <summary>Raised after the collection changes.</summary>
    event EventHandler? Changed;

    /// <summary>
    /// Read the pads and their secrets.
    /// </summary>
    Task LoadAsync();

    /// <summary>
    /// Store a pad and its secret.
    /// </summary>
    Task AddAsync(OtpPad pad, string secret);

    /// <summary>
    /// Store several pads and their secrets, reporting progress.
    /// </summary>
    Task AddRangeAsync(IReadOnlyList<(OtpPad Pad, string Secret)> items, IProgress<int>? progress = null);

    /// <summary>
    /// Save a changed pad.
    /// </summary>
    Task SaveAsync(OtpPad pad);

    /// <summary>
    /// Remove a pad and its secret.
    /// </summary>
    Task RemoveAsync(OtpPad pad);

    /// <summary>Move a pad to another position.</summary>
    Task MoveAsync(int from, int to);

    /// <summary>
    /// The pad's Base32 secret.
    /// </summary>
    string GetSecret(OtpPad pad);

    /// <summary>
    /// Remove secret store entries that have no pad.
    /// </summary>
    Task PruneOrphanedSecretsAsync();

    /// <summary>The current collection as a sync snapshot.</summary>
    SyncSnapshot CreateSyncSnapshot();

    /// <summary>Write a merged snapshot to storage.</summary>
    Task ApplySyncAsync(SyncSnapshot merged, SyncSnapshot basis);

    /// <summary>The display name for an issuer.</summary>
    string GetIssuerDisplayName(string issuer);

    /// <summary>Set the display name for an issuer.</summary>
    Task SetIssuerDisplayNameAsync(string issuer, string displayName);
}
