// Stand-in for the licence portal and API. The portal's authorize page sends the browser straight
// back to the redirect URI with a fresh code and the state, as a person who signed in would; the
// API's token exchange checks the code and its PKCE verifier and then always refuses the licence
// (no entitlement), as a licence server stand-in must: it issues no licence at all.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Eldalia.Stubs;

public sealed class LicenseStub
{
    private sealed record Grant(string Challenge, string RedirectUri);

    private readonly object _gate = new();
    private readonly Dictionary<string, Grant> _codes = [];

    public void Map(WebApplication app)
    {
        app.MapGet("/oauth/authorize", (string redirect_uri, string state, string code_challenge, string code_challenge_method) =>
        {
            if (code_challenge_method != "S256") return Results.BadRequest();
            var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
            lock (_gate) _codes[code] = new Grant(code_challenge, redirect_uri);
            return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state)}");
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            Grant? grant;
            lock (_gate) _codes.Remove(form["code"].ToString(), out grant);
            var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
            if (grant is null || grant.Challenge != challenge || grant.RedirectUri != form["redirect_uri"])
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            }
            return Results.Json(new { error = "no_entitlement" }, statusCode: 403);
        });
    }
}
