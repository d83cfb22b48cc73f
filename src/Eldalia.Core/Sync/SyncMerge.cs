/*
 * Merges two complete snapshots key by key, where the key is each pad's secret. For every key it
 * takes the later-edited pad and weighs that edit against the later of the two tombstones. It then
 * keeps the pad, keeps the tombstone, or drops both once the tombstone has expired. The pad order
 * comes whole from the side with the later OrderModified, and pads that only the other side has
 * are appended in that side's order.
 */
using Eldalia.Core.Models;

namespace Eldalia.Core.Sync;

/// <summary>
/// Two devices touched different pads — or none — since the last sync: both edits are
/// kept. Only when the same pad was edited on both, with no sync between, does one of
/// them have to lose, and that is resolved by which device edited it later.
///
/// Pure, on purpose: no repository, no I/O, no clock of its own, so it can be tested
/// against plain data.
/// </summary>
public static class SyncMerge
{
    /// <summary>
    /// How long a tombstone has to outlive the device that wrote it. The other device
    /// cannot learn about a deletion until it syncs; without this it can come back after
    /// the deletion has been forgotten and reintroduce the pad from its own, still
    /// existing, copy.
    /// </summary>
    public static readonly TimeSpan TombstoneLifetime = TimeSpan.FromDays(90);

    /// <summary>
    /// <paramref name="local"/> and <paramref name="remote"/> are each the full
    /// <see cref="SyncSnapshot"/> for their own side of the comparison,
    /// not just the part of that state that happened to change — the merge needs
    /// the whole picture of each side to tell "deleted" apart from "never existed".
    /// The result is a complete <see cref="SyncSnapshot"/>, never a delta.
    /// Callers that have a raw vault document rather than a snapshot map it with
    /// <see cref="SyncSnapshot.FromContent"/> first.
    /// </summary>
    /// <param name="now">
    /// The clock for tombstone expiry, passed in rather than read from the system so
    /// expiry behaviour is something a test can pin down exactly.
    /// </param>
    public static SyncSnapshot Merge(SyncSnapshot local, SyncSnapshot remote, DateTimeOffset now)
    {
        // ToDictionary throws on a repeated secret key, so each snapshot must hold every secret at
        // most once.
        var localPads = local.Pads.ToDictionary(p => p.Pad.SecretKey);
        var remotePads = remote.Pads.ToDictionary(p => p.Pad.SecretKey);
        var keys = localPads.Keys.Concat(remotePads.Keys)
            .Concat(local.Deleted.Keys).Concat(remote.Deleted.Keys).ToHashSet();

        var pads = new Dictionary<string, SyncPad>();
        var deleted = new Dictionary<string, long>();
        // Tombstones at or before this cutoff have expired. A deletion older than 90 days drops
        // out of the result, and a pad whose last edit predates such a tombstone is dropped along
        // with it.
        long cutoff = (now - TombstoneLifetime).ToUnixTimeMilliseconds();

        foreach (string key in keys)
        {
            localPads.TryGetValue(key, out var l);
            remotePads.TryGetValue(key, out var r);
            var pad = Pick(l, r);
            // A missing tombstone reads as 0, so stone is 0 only when neither side recorded a
            // deletion. A pad with ModifiedAt 0 fails the first test and survives only through the
            // last branch.
            long stone = Math.Max(local.Deleted.GetValueOrDefault(key), remote.Deleted.GetValueOrDefault(key));

            // An edit made after the deletion wins: deleted on one device while being
            // edited on the other, the edit is what survives.
            if (pad is not null && pad.Pad.ModifiedAt > stone)
            {
                // The test is strict, so a deletion stamped at exactly the pad's ModifiedAt beats
                // the edit.
                pads[key] = pad;
            }
            else if (stone > cutoff)
            {
                // A tombstone still within its lifetime is kept.
                deleted[key] = stone;
            }
            else if (pad is not null && stone == 0)
            {
                // Live and untracked — no deletion on record for this key at all.
                pads[key] = pad;
            }
        }

        // Order is one list with one owner at a time — the device that changed it later
        // — rather than a per-position merge, which has nothing sensible to fall back
        // on once one side has removed what the other side's order still contains.
        SyncSnapshot newer = local.OrderModified < remote.OrderModified ? remote : local;
        // Equal OrderModified values give the order to local.
        SyncSnapshot older = ReferenceEquals(newer, local) ? remote : local;

        var ordered = new List<SyncPad>();
        var seen = new HashSet<string>();
        foreach (var source in new[] { newer, older })
        {
            foreach (var pad in source.Pads)
            {
                string key = pad.Pad.SecretKey;
                // Only pads that survived the key pass are placed, each once, and the merged copy
                // is used rather than this side's own.
                if (pads.TryGetValue(key, out var resolved) && seen.Add(key))
                {
                    ordered.Add(resolved);
                }
            }
        }

        return new SyncSnapshot
        {
            Pads = ordered,
            Deleted = deleted,
            OrderModified = Math.Max(local.OrderModified, remote.OrderModified),
        };
    }

    private static SyncPad? Pick(SyncPad? l, SyncPad? r)
    {
        // A pad present on one side only is taken as it is.
        if (l is null || r is null) return l ?? r;
        // On equal ModifiedAt the local copy wins.
        var winner = r.Pad.ModifiedAt > l.Pad.ModifiedAt ? r : l;
        var loser = ReferenceEquals(winner, l) ? r : l;

        // Only a counter is combined this way; anything else edited on both sides
        // keeps the later copy whole.
        if (winner.Pad.Type == OtpType.Hotp && loser.Pad.Counter > winner.Pad.Counter)
        {
            // Cloned so neither input snapshot is changed. For example, a winner at counter 5
            // against a loser at 8 gives the winner's fields with counter 8, so the higher counter
            // always survives.
            var pad = winner.Pad.Clone();
            pad.Counter = loser.Pad.Counter;
            return winner with { Pad = pad };
        }
        return winner;
    }
}
