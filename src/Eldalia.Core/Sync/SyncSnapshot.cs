/*
 * Holds one device's sync state as plain pads, deletions and an order timestamp, and converts it
 * to and from the AegisVaultContent document. ToContent writes each pad through FromPadForSync,
 * and FromContent reads entries back through ToPad. EquivalentTo compares two snapshots field by
 * field, with pad order included.
 */
using Eldalia.Core.Models;
using Eldalia.Core.Models.Aegis;
using Eldalia.Core.Services;

namespace Eldalia.Core.Sync;

/// <summary>
/// One pad's full holding for the cloud-sync document: the <see cref="OtpPad"/> as
/// the app sees it plus that pad's raw Base32 secret, the same split
/// <see cref="OtpAuthResult"/> already uses.
///
/// <para>
/// Ordering and order-modified are held on <see cref="SyncSnapshot"/> rather than
/// per pad — restoring an order is one list, not a timestamp per item, and
/// <see cref="SyncMerge.Merge"/> decides the whole of it from whichever side
/// edited order later.
/// </para>
/// </summary>
public sealed record SyncPad(OtpPad Pad, string Secret);

/// <summary>
/// The one shape every step of a cloud sync works with: what a given device's
/// local state looks like for sync purposes — its pads, their order, its recorded
/// deletions, and when the order last changed.
///
/// <para>
/// <b>Conversion is explicit, never implicit.</b>
/// <see cref="AegisEntryMapper.FromPad"/> leaves out modification data;
/// <see cref="ToContent"/> goes through <see cref="AegisEntryMapper.FromPadForSync"/>
/// instead, which keeps it.
/// </para>
/// </summary>
public sealed class SyncSnapshot
{
    /// <summary>
    /// The whole set, in order — a subset alone can't be told apart from one the
    /// user simply never had, which is why this isn't defined as one.
    /// </summary>
    public List<SyncPad> Pads { get; init; } = [];

    /// <summary>Secret keys the user has deleted, and when (Unix milliseconds).</summary>
    public Dictionary<string, long> Deleted { get; init; } = [];

    /// <summary>When the order of <see cref="Pads"/> last changed — the later side owns
    /// the order in <see cref="SyncMerge.Merge"/>.</summary>
    public long OrderModified { get; init; }

    /// <summary>The sync document, with each pad's modification time and display name.</summary>
    public AegisVaultContent ToContent() => new()
    {
        Version = 1,
        Entries = [.. Pads.Select(p => AegisEntryMapper.FromPadForSync(p.Pad, p.Secret))],
        Deleted = Deleted.Count == 0 ? null : new Dictionary<string, long>(Deleted),
        OrderModified = OrderModified,
    };

    /// <summary>
    /// Missing deletions read as an empty map and a missing order time as 0, so such a document's
    /// order never owns a merge against a side with a later order time. The deletion map is copied,
    /// not shared.
    /// </summary>
    public static SyncSnapshot FromContent(AegisVaultContent content) => new()
    {
        Pads = [.. content.Entries.Select(AegisEntryMapper.ToPad)
            .Select(r => new SyncPad(r.Pad, r.Secret))],
        Deleted = content.Deleted is null ? [] : new Dictionary<string, long>(content.Deleted),
        OrderModified = content.OrderModified ?? 0,
    };

    /// <summary>
    /// Whether two snapshots describe the same thing — pads in the same order
    /// (including which secret carries each), deletions, and when the order last changed.
    /// </summary>
    public bool EquivalentTo(SyncSnapshot other)
    {
        // The cheap count and timestamp checks come first. With equal deletion counts, finding
        // every key of this map in the other means the two key sets match.
        if (OrderModified != other.OrderModified ||
            Pads.Count != other.Pads.Count ||
            Deleted.Count != other.Deleted.Count) return false;

        foreach (var (key, ms) in Deleted)
        {
            if (!other.Deleted.TryGetValue(key, out long otherMs) || otherMs != ms) return false;
        }

        // Pads are compared by position, so the same pads in a different order are not equivalent.
        for (int i = 0; i < Pads.Count; i++)
        {
            if (!SamePad(Pads[i], other.Pads[i])) return false;
        }

        return true;
    }

    /// <summary>
    /// Only these fields count, and the string fields are compared ordinally through ==.
    /// </summary>
    internal static bool SamePad(SyncPad a, SyncPad b) =>
        a.Secret == b.Secret &&
        a.Pad.Type == b.Pad.Type &&
        a.Pad.Issuer == b.Pad.Issuer &&
        a.Pad.AccountName == b.Pad.AccountName &&
        a.Pad.AccountNameDisplay == b.Pad.AccountNameDisplay &&
        a.Pad.Algorithm == b.Pad.Algorithm &&
        a.Pad.Digits == b.Pad.Digits &&
        a.Pad.Counter == b.Pad.Counter &&
        a.Pad.Period == b.Pad.Period &&
        a.Pad.Note == b.Pad.Note &&
        a.Pad.ModifiedAt == b.Pad.ModifiedAt;
}
