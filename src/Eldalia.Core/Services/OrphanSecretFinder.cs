using Eldalia.Core.Models;

namespace Eldalia.Core.Services;

public static class OrphanSecretFinder
{
    /// <summary>
    /// Secret-store keys with no <see cref="OtpPad"/> counterpart in <paramref name="livePads"/>,
    /// the database's current state. Empty and duplicate keys are skipped.
    /// </summary>
    public static IReadOnlyList<string> Find(IEnumerable<string> storedKeys, IEnumerable<OtpPad> livePads)
    {
        var live = new HashSet<string>(livePads.Select(p => p.SecretKey), StringComparer.OrdinalIgnoreCase);
        var orphans = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in storedKeys)
        {
            if (!string.IsNullOrEmpty(key) && !live.Contains(key) && seen.Add(key))
            {
                orphans.Add(key);
            }
        }

        return orphans;
    }
}
