using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Eldalia.Core.Licensing;

/// <summary>
/// Checks a licence: a compact JWT signed RS256 by the licence service, whose claims carry the
/// contact (<c>sub</c>), the subscription (<c>subscription_id</c>), the e-mail (<c>email</c>) and
/// the validity window (<c>nbf</c>, <c>exp</c>, Unix seconds). Only the given public key is trusted.
/// </summary>
public sealed class LicenseKeyValidator
{
    private readonly RSA _key = RSA.Create();

    public LicenseKeyValidator(string publicKeyPem) => _key.ImportFromPem(publicKeyPem);

    public LicenseValidation Validate(string token, DateTimeOffset now)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return Refused(LicenseStatus.Malformed, token);
        }
        LicenseInfo info;
        byte[] signature;
        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "RS256")
            {
                return Refused(LicenseStatus.Malformed, token);
            }
            signature = Base64Url.DecodeFromChars(parts[2]);
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var claims = payload.RootElement;
            info = new LicenseInfo(
                token,
                claims.GetProperty("sub").GetString()!,
                claims.GetProperty("subscription_id").GetString()!,
                claims.GetProperty("email").GetString()!,
                claims.TryGetProperty("nbf", out var nbf) ? DateTimeOffset.FromUnixTimeSeconds(nbf.GetInt64()) : null,
                DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("exp").GetInt64()));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Refused(LicenseStatus.Malformed, token);
        }

        var signed = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
        if (!_key.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            return Refused(LicenseStatus.BadSignature, token);
        }
        var status = now < info.NotBefore ? LicenseStatus.NotYetValid
            : now >= info.ExpiresAt ? LicenseStatus.Expired
            : LicenseStatus.Valid;
        return new LicenseValidation(status, info);
    }

    private static LicenseValidation Refused(LicenseStatus status, string token) =>
        new(status, new LicenseInfo(token, "", "", "", null, DateTimeOffset.MinValue));
}
