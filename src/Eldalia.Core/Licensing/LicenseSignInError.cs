namespace Eldalia.Core.Licensing;

/// <summary>Why a sign-in did not produce a license.</summary>
public enum LicenseSignInError
{
    Cancelled,
    NoEntitlement,
    Failed,
}
