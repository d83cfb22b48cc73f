namespace Eldalia.Core.Licensing;

/// <summary>Result of verifying a license.</summary>
public enum LicenseStatus
{
    Valid,
    Malformed,
    BadSignature,
    NotYetValid,
    Expired,
}
