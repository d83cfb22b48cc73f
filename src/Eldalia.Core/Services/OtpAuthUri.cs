/*
 * Turns an otpauth URI into an OtpPad plus its secret, and writes a pad and secret back out as
 * such a URI. Parse reads the host as the OTP type, the unescaped path as the label and the query
 * through ParseQuery. Missing or unparsable parameters keep the defaults of SHA1, 6 digits and a
 * 30-second period, and CleanAccountName then strips an issuer prefix from the account. Build
 * writes only the parameters that differ from those defaults, except that a HOTP counter is always
 * written.
 */
using System.Text;
using Eldalia.Core.Models;

namespace Eldalia.Core.Services;

/// <summary>
/// Secret is the raw query value, carried beside the pad rather than inside it and not
/// Base32-decoded here.
/// </summary>
public sealed record OtpAuthResult(OtpPad Pad, string Secret);

/// <summary>
/// Parses and builds <c>otpauth://{totp|hotp}/{issuer}:{account}?secret=…&amp;issuer=…&amp;algorithm=…</c> URIs.
/// Secret is Base32.
/// </summary>
public static class OtpAuthUri
{
    public static OtpAuthResult Parse(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            throw new FormatException("Empty otpauth URI.");
        }

        // A malformed URI makes this constructor throw UriFormatException, which is itself a
        // FormatException.
        var parsed = new Uri(uri);
        if (!parsed.Scheme.Equals("otpauth", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException($"Not an otpauth URI: {parsed.Scheme}");
        }

        // Every host other than "hotp", compared case-insensitively, becomes TOTP, including
        // unknown types.
        var pad = new OtpPad
        {
            Type = parsed.Host.ToLowerInvariant() switch
            {
                "totp" => OtpType.Totp,
                "hotp" => OtpType.Hotp,
                _ => OtpType.Totp,
            },
            Algorithm = OtpAlgorithm.Sha1,
            Digits = 6,
            Period = 30,
            Note = string.Empty,
        };

        var label = Uri.UnescapeDataString(parsed.AbsolutePath.TrimStart('/'));
        var query = ParseQuery(parsed.Query);

        var issuer = query.GetValueOrDefault("issuer", string.Empty);
        var accountName = label;
        var secret = query.GetValueOrDefault("secret", string.Empty);

        if (query.TryGetValue("algorithm", out var alg))
        {
            // Unrecognised algorithm names fall back to SHA1 instead of failing.
            pad.Algorithm = alg.ToUpperInvariant() switch
            {
                "SHA256" => OtpAlgorithm.Sha256,
                "SHA512" => OtpAlgorithm.Sha512,
                _ => OtpAlgorithm.Sha1,
            };
        }

        // Numeric parameters are accepted without range checks, and non-numeric values leave the
        // defaults in place.
        if (query.TryGetValue("digits", out var digits) && int.TryParse(digits, out var parsedDigits))
        {
            pad.Digits = parsedDigits;
        }

        if (query.TryGetValue("counter", out var counter) && long.TryParse(counter, out var parsedCounter))
        {
            pad.Counter = parsedCounter;
        }

        if (query.TryGetValue("period", out var period) && int.TryParse(period, out var parsedPeriod))
        {
            pad.Period = parsedPeriod;
        }

        // The label prefix is used only when the query has no issuer. "Acme:a:b" splits into
        // issuer "Acme" and account "a:b", because only the first colon separates them.
        if (string.IsNullOrEmpty(issuer) && accountName.Contains(':'))
        {
            var parts = accountName.Split(':', 2);
            issuer = parts[0];
            accountName = parts[1];
        }

        // With issuer "Acme" from the query and label "Acme:alice", this reduces the account to
        // "alice".
        accountName = CleanAccountName(issuer, accountName);

        pad.Issuer = issuer;
        pad.AccountName = accountName;
        pad.AccountNameDisplay = accountName;

        return new OtpAuthResult(pad, secret);
    }

    public static string Build(OtpPad pad, string secret)
    {
        var sb = new StringBuilder();
        sb.Append("otpauth://");
        sb.Append(pad.Type == OtpType.Hotp ? "hotp" : "totp");
        sb.Append('/');
        sb.Append(Uri.EscapeDataString(pad.Issuer));
        sb.Append(':');
        sb.Append(Uri.EscapeDataString(pad.AccountName));
        sb.Append("?secret=");
        sb.Append(secret);
        sb.Append("&issuer=");
        sb.Append(Uri.EscapeDataString(pad.Issuer));
        if (pad.Algorithm != OtpAlgorithm.Sha1)
        {
            sb.Append("&algorithm=");
            sb.Append(pad.Algorithm switch
            {
                OtpAlgorithm.Sha256 => "SHA256",
                OtpAlgorithm.Sha512 => "SHA512",
                _ => "SHA1",
            });
        }

        if (pad.Digits != 6)
        {
            sb.Append("&digits=");
            sb.Append(pad.Digits);
        }

        // The counter is written for HOTP even when it is 0, and the period is written only for
        // TOTP.
        if (pad.Type == OtpType.Hotp)
        {
            sb.Append("&counter=");
            sb.Append(pad.Counter);
        }

        if (pad.Type == OtpType.Totp && pad.Period != 30)
        {
            sb.Append("&period=");
            sb.Append(pad.Period);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so issuer "Acme" leaves "acme:alice" unchanged. An
    /// empty issuer strips only a leading colon.
    /// </summary>
    internal static string CleanAccountName(string issuer, string accountName)
    {
        var prefix = issuer + ":";
        return accountName.StartsWith(prefix, StringComparison.Ordinal)
            ? accountName[prefix.Length..]
            : accountName;
    }

    /// <summary>
    /// Keys match case-insensitively, and a later duplicate key overwrites the earlier one. Each
    /// pair is unescaped after splitting, so an encoded '&amp;' or '=' inside a value survives. '+'
    /// is not turned into a space.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        query = query.TrimStart('?');
        if (query.Length == 0)
        {
            return dict;
        }

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals < 0)
            {
                // A bare key such as "foo" maps to an empty string.
                dict[Uri.UnescapeDataString(pair)] = string.Empty;
                continue;
            }

            var key = Uri.UnescapeDataString(pair[..equals]);
            var value = Uri.UnescapeDataString(pair[(equals + 1)..]);
            dict[key] = value;
        }

        return dict;
    }
}
