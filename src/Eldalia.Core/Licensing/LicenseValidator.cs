/*
 * Pairs a license's token and claims with a status; IsValid is true only for the Valid status.
 */
namespace Eldalia.Core.Licensing;

public sealed record LicenseInfo(
    string Token,
    string ContactId,
    string SubscriptionId,
    string ContactEmail,
    DateTimeOffset? NotBefore,
    DateTimeOffset ExpiresAt);

public sealed record LicenseValidation(LicenseStatus Status, LicenseInfo Info)
{
    public bool IsValid => Status == LicenseStatus.Valid;
}
