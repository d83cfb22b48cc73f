/*
 * Translates between the Aegis entry shape and an OtpPad plus its raw secret, in both directions.
 * ToPad fills defaults for missing fields and cleans the account name. FromPad builds a fresh
 * entry, and FromPadForSync adds the timestamp and display name to it. Algorithm names pass
 * through two small switches that fall back to SHA-1.
 */
using Eldalia.Core.Models;
using Eldalia.Core.Models.Aegis;

namespace Eldalia.Core.Services;

/// <summary>
/// Pure conversion between one decoded <see cref="AegisEntry"/> and the shared
/// <see cref="OtpAuthResult"/> the rest of the app already understands.
/// </summary>
/// <remarks>
/// <para>
/// <b>Account name.</b> <see cref="ToPad"/> cleans <see cref="AegisEntry.Name"/>
/// through <see cref="OtpAuthUri.CleanAccountName"/> and falls back to that cleaned
/// name when <see cref="AegisEntry.DisplayName"/> is empty.
/// </para>
/// <para>
/// <b>Period and counter.</b> <see cref="ToPad"/> reads a missing period as 30 and a
/// missing counter as 0; <see cref="FromPad"/> writes the period only for TOTP and
/// the counter only for HOTP.
/// </para>
/// </remarks>
public static class AegisEntryMapper
{
    public static OtpAuthResult ToPad(AegisEntry entry)
    {
        // Any type other than hotp, in any case, becomes TOTP. A missing Modified reads as 0,
        // which never beats a tombstone in SyncMerge.
        var pad = new OtpPad
        {
            Type = entry.Type.Equals("hotp", StringComparison.OrdinalIgnoreCase)
                ? OtpType.Hotp
                : OtpType.Totp,
            Issuer = entry.Issuer,
            AccountName = entry.Name,
            Note = entry.Note ?? string.Empty,
            Algorithm = ParseAlgo(entry.Info.Algo),
            Digits = entry.Info.Digits,
            Period = entry.Info.Period ?? 30,
            Counter = entry.Info.Counter ?? 0,
            ModifiedAt = entry.Modified ?? 0,
        };

        // The same account-name clean-up an otpauth:// URI goes through.
        pad.AccountName = OtpAuthUri.CleanAccountName(pad.Issuer, pad.AccountName);

        // This runs after the clean-up, so the fallback display name is the cleaned account name,
        // not the raw entry name.
        pad.AccountNameDisplay = string.IsNullOrEmpty(entry.DisplayName)
            ? pad.AccountName
            : entry.DisplayName;

        return new OtpAuthResult(pad, entry.Info.Secret);
    }

    /// <remarks>
    /// No icon is carried; <see cref="AegisEntry.Icon"/> is always <c>null</c>.
    /// </remarks>
    public static AegisEntry FromPad(OtpPad pad, string secret)
    {
        var info = new AegisEntryInfo
        {
            Secret = secret,
            Algo = ToAlgo(pad.Algorithm),
            Digits = pad.Digits,
        };

        // Only the field for the pad's type is set; the other keeps its AegisEntryInfo default.
        if (pad.Type is OtpType.Totp)
        {
            info.Period = pad.Period;
        }
        else
        {
            info.Counter = pad.Counter;
        }

        // Each call makes a new Uuid, so the same pad exported twice gets two different Uuids;
        // sync matches pads by secret instead.
        return new()
        {
            Type = pad.Type == OtpType.Hotp ? "hotp" : "totp",
            Uuid = Guid.NewGuid().ToString(),
            Name = pad.AccountName,
            Issuer = pad.Issuer,
            Note = pad.Note,
            Icon = null,
            Info = info,
        };
    }

    /// <summary>
    /// Like <see cref="FromPad"/>, but also writes the pad's modification time into
    /// <see cref="AegisEntry.Modified"/> and its display name into
    /// <see cref="AegisEntry.DisplayName"/>, which sync needs.
    /// </summary>
    public static AegisEntry FromPadForSync(OtpPad pad, string secret)
    {
        // FromPad returns a new entry, so the fields set on it here touch nothing shared.
        AegisEntry entry = FromPad(pad, secret);
        entry.Modified = pad.ModifiedAt;
        entry.DisplayName = pad.AccountNameDisplay;
        return entry;
    }

    /// <summary>
    /// Matching ignores case: sha512 and SHA512 both map to Sha512, and anything unrecognised
    /// becomes Sha1.
    /// </summary>
    private static OtpAlgorithm ParseAlgo(string algo) => algo.ToUpperInvariant() switch
    {
        "SHA256" => OtpAlgorithm.Sha256,
        "SHA512" => OtpAlgorithm.Sha512,
        // A "MD5"/"STEAM"/empty value still has to decode to something
        // displayable.
        _ => OtpAlgorithm.Sha1,
    };

    /// <summary>
    /// Any algorithm outside SHA256 and SHA512 is written as SHA1, so an entry read with an
    /// unsupported algorithm is written back as SHA1.
    /// </summary>
    private static string ToAlgo(OtpAlgorithm algorithm) => algorithm switch
    {
        OtpAlgorithm.Sha256 => "SHA256",
        OtpAlgorithm.Sha512 => "SHA512",
        _ => "SHA1",
    };
}
