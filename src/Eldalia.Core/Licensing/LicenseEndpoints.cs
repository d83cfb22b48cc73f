/*
 * Chooses the licensing portal and API base addresses. An absolute URI in an environment variable
 * can replace each production default on its own.
 */
namespace Eldalia.Core.Licensing;

public sealed record LicenseEndpoints(Uri Portal, Uri Api)
{
    public static LicenseEndpoints Production { get; } = new(
        new Uri("https://customer.vendor-licensing.example/"),
        new Uri("https://api.crm.vendor-licensing.example/"));
}

public static class LicenseEndpointResolver
{
    public static LicenseEndpoints Resolve()
    {
        var production = LicenseEndpoints.Production;
        return new LicenseEndpoints(
            FromEnvironment("ELDALIA_PORTAL_URL") ?? production.Portal,
            FromEnvironment("ELDALIA_API_URL") ?? production.Api);
    }

    /// <summary>
    /// Returns null when the variable is unset, empty or not an absolute URI, so a malformed
    /// override falls back to production instead of throwing.
    /// </summary>
    private static Uri? FromEnvironment(string name) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(name), UriKind.Absolute, out var uri) ? uri : null;
}
