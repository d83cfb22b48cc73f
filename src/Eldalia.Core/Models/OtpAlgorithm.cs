namespace Eldalia.Core.Models;

/// <summary>
/// Hash algorithm supported for TOTP/HOTP code generation.
/// </summary>
public enum OtpAlgorithm
{
    /// <summary>HMAC-SHA1.</summary>
    Sha1,

    /// <summary>HMAC-SHA256.</summary>
    Sha256,

    /// <summary>HMAC-SHA512.</summary>
    Sha512,
}
