namespace Eldalia.Core.Licensing;

public sealed class LicenseSignInException : Exception
{
    public LicenseSignInException(LicenseSignInError error, Exception? inner = null)
        : base(error.ToString(), inner) => Error = error;

    public LicenseSignInError Error { get; }

    // The product-specific cue today: the account carries no entitlement —
    // the one situation where creating the account is the answer.
    public bool ShouldOfferSignup => Error == LicenseSignInError.NoEntitlement;
}

public sealed record AuthorizationCallback(string? Code, string? State, string? Error);
