/*
 * Holds one OTP entry's settings, defaulting to 6 digits and a 30-second period, with a lookup key
 * built from issuer and account name.
 */
namespace Eldalia.Core.Models;

public sealed class OtpPad
{
    public OtpType Type { get; set; }
    public string Issuer { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string AccountNameDisplay { get; set; } = string.Empty;
    public OtpAlgorithm Algorithm { get; set; }
    public int Digits { get; set; } = 6;
    public long Counter { get; set; }
    public int Period { get; set; } = 30;
    public string Note { get; set; } = string.Empty;
    public long ModifiedAt { get; set; }

    // Derived, not stored: issuer:accountName.
    public string SecretKey => $"{Issuer}:{AccountName}";

    // In-place edit of an existing pad.
    public void CopyFrom(OtpPad other)
    {
        // Copies every stored property but not the derived SecretKey, which then follows the new
        // Issuer and AccountName; a new property must be added here too.
        Type = other.Type;
        Issuer = other.Issuer;
        AccountName = other.AccountName;
        AccountNameDisplay = other.AccountNameDisplay;
        Algorithm = other.Algorithm;
        Digits = other.Digits;
        Counter = other.Counter;
        Period = other.Period;
        Note = other.Note;
        ModifiedAt = other.ModifiedAt;
    }

    /// <summary>
    /// Shallow copy; every property is a string or a value type, so the copy shares no mutable
    /// state.
    /// </summary>
    public OtpPad Clone() => (OtpPad)MemberwiseClone();
}
