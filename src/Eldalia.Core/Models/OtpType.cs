namespace Eldalia.Core.Models;

/// <summary>
/// OTP types supported by the app.
/// </summary>
public enum OtpType
{
    /// <summary>Time-based, a new code each period.</summary>
    Totp,

    /// <summary>HMAC-based, the code stays the same until the counter advances.</summary>
    Hotp,
}
