/*
 * Computes one-time codes from a pad's settings and a base32 secret through OtpNet: TOTP from a
 * UTC time and the pad's period, HOTP from the pad's stored counter. GetRemainingSeconds reports
 * what is left of the current TOTP window.
 */
using Eldalia.Core.Models;
using OtpNet;
using OtpType = Eldalia.Core.Models.OtpType;

namespace Eldalia.Core.Services;

public sealed class OtpGenerator : IOtpGenerator
{
    public string Generate(OtpPad pad, string base32Secret)
        => Generate(pad, base32Secret, DateTime.UtcNow);

    public string Generate(OtpPad pad, string base32Secret, DateTime utcTimestamp)
    {
        var keyBytes = Base32Encoding.ToBytes(NormalizeBase32(base32Secret));
        var hashMode = ToHashMode(pad.Algorithm);

        return pad.Type switch
        {
            OtpType.Totp => new Totp(keyBytes, pad.Period, hashMode, pad.Digits).ComputeTotp(utcTimestamp),
            OtpType.Hotp => new Hotp(keyBytes, hashMode, pad.Digits).ComputeHOTP(pad.Counter),
            _ => throw new ArgumentOutOfRangeException(nameof(pad)),
        };
    }

    public int GetRemainingSeconds(OtpPad pad)
    {
        if (pad.Type != OtpType.Totp)
        {
            return 0;
        }

        var nowSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Seconds until the next multiple of Period: at now 1000 and period 30, 34*30 is 1020,
        // giving 20; on an exact boundary the result is the full period.
        return (int)(((nowSeconds / pad.Period) + 1) * pad.Period - nowSeconds);
    }

    private static OtpHashMode ToHashMode(OtpAlgorithm algorithm) => algorithm switch
    {
        OtpAlgorithm.Sha1 => OtpHashMode.Sha1,
        OtpAlgorithm.Sha256 => OtpHashMode.Sha256,
        OtpAlgorithm.Sha512 => OtpHashMode.Sha512,
        _ => OtpHashMode.Sha1,
    };

    /// <summary>
    /// Strips spaces and hyphens and upper-cases, so "abcd efgh-ijkl" becomes "ABCDEFGHIJKL" before
    /// decoding.
    /// </summary>
    internal static string NormalizeBase32(string secret)
        => secret.Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
}
