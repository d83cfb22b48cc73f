using Eldalia.Core.Models;

namespace Eldalia.Core.Services;

/// <summary>
/// TOTP and HOTP codes for a pad.
/// </summary>
public interface IOtpGenerator
{
    /// <summary>
    /// Generate a code for the pad with its Base32 secret.
    /// </summary>
    string Generate(OtpPad pad, string base32Secret);

    /// <summary>
    /// Seconds remaining in the current TOTP step.
    /// </summary>
    int GetRemainingSeconds(OtpPad pad);
}
