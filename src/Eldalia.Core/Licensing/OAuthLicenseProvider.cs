using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Eldalia.Core.CloudBackup;

namespace Eldalia.Core.Licensing;

/// <summary>
/// The licence: kept in the licence store, handed out only while it validates, and got by an
/// OAuth sign-in with PKCE through the system browser (authorize on the portal, token on the API).
/// </summary>
public sealed class OAuthLicenseProvider(
    HttpClient http,
    IAuthorizationBrowser browser,
    ILicenseStore store,
    LicenseEndpoints endpoints,
    LicenseKeyValidator validator,
    TimeProvider time) : ILicenseProvider, ILicenseSignIn
{
    public ValueTask<string?> GetLicenseAsync(CancellationToken cancellationToken = default)
    {
        var license = store.Load();
        return ValueTask.FromResult(
            license is not null && validator.Validate(license, time.GetUtcNow()).IsValid ? license : null);
    }

    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        var (verifier, challenge) = OAuthPkce.NewPair();
        var state = OAuthPkce.NewState();
        var clientId = OAuthPkce.ClientId();
        Uri? redirectUri = null;
        try
        {
            var callback = await browser.AuthorizeAsync(redirect =>
            {
                redirectUri = redirect;
                return new Uri(endpoints.Portal, "oauth/authorize?" + Query(
                    ("response_type", "code"), ("client_id", clientId), ("redirect_uri", redirect.AbsoluteUri),
                    ("code_challenge", challenge), ("code_challenge_method", "S256"), ("state", state)));
            }, cancellationToken);
            if (callback.Error == "access_denied")
            {
                throw new LicenseSignInException(LicenseSignInError.Cancelled);
            }
            if (callback.Error is not null || callback.Code is null || callback.State != state)
            {
                throw new LicenseSignInException(LicenseSignInError.Failed);
            }

            using var response = await http.PostAsync(new Uri(endpoints.Api, "oauth/token"), new FormUrlEncodedContent(
                new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code", ["code"] = callback.Code, ["redirect_uri"] = redirectUri!.AbsoluteUri,
                    ["client_id"] = clientId, ["code_verifier"] = verifier,
                }), cancellationToken);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            if (response.StatusCode == HttpStatusCode.Forbidden && ReadString(body, "error") == "no_entitlement")
            {
                throw new LicenseSignInException(LicenseSignInError.NoEntitlement);
            }
            var license = response.IsSuccessStatusCode ? ReadString(body, "license") : null;
            if (license is null || !validator.Validate(license, time.GetUtcNow()).IsValid)
            {
                throw new LicenseSignInException(LicenseSignInError.Failed);
            }
            store.Save(license);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            throw new LicenseSignInException(LicenseSignInError.Cancelled, ex);
        }
        catch (Exception ex) when (ex is not LicenseSignInException)
        {
            throw new LicenseSignInException(LicenseSignInError.Failed, ex);
        }
    }

    public Task SignOutAsync()
    {
        store.Clear();
        return Task.CompletedTask;
    }

    private static string? ReadString(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) ? value.GetString() : null;

    private static string Query(params (string Name, string Value)[] parameters) =>
        string.Join('&', parameters.Select(p => $"{p.Name}={Uri.EscapeDataString(p.Value)}"));
}
