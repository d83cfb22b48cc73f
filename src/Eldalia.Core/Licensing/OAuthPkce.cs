using System.Buffers.Text;
using System.Security.Cryptography;

namespace Eldalia.Core.Licensing;

/// <summary>
/// PKCE for the mobile OAuth flows. A public app can't hold a client
/// secret, so each sign-in mints a random <c>code_verifier</c>, sends its
/// hash as the <c>code_challenge</c>, and proves it at the token step — a
/// stolen authorization code is useless without the verifier.
/// </summary>
public static class OAuthPkce
{
    /// <summary>
    /// A fresh verifier/challenge pair. 32 random bytes is 43 base64url
    /// characters, the floor the spec allows (it requires 43–128).
    /// </summary>
    public static (string Verifier, string Challenge) NewPair()
    {
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        return (verifier, Challenge(verifier));
    }

    /// <summary>
    /// The S256 challenge for a verifier: base64url(SHA-256(verifier)).
    /// Hashed over the verifier's ASCII bytes — base64url output is ASCII,
    /// which is what makes the simpler spelling safe.
    /// </summary>
    public static string Challenge(string verifier) =>
        Base64Url.EncodeToString(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// A fresh CSRF state. Distinct from the PKCE verifier (different
    /// secret, different purpose: the verifier proves we asked, the state
    /// proves the callback is a response to <em>our</em> request rather
    /// than one a browser is being steered into), and says so in its
    /// length: 24 bytes.
    /// </summary>
    public static string NewState() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// The client's identity: base64url(SHA-256(DER of the public key)),
    /// read from the PEM-encoded public key.
    /// </summary>
    public static string ClientId(string publicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n"
        + "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA0JUEabC+3k0Oe2arF001\r\n"
        + "5DswotC9jYBaoKWDqVDVSCObzCA0uJc9AOUUgA1Noh4HdYVZKbptqJ4h9RI5IMAA\r\n"
        + "3MwYLZJhHtkZlh1CGH8gCq7D9FHLg5LRGLUNpjX6Bj9r3Rhy5bU7Hu3JlU+5yrSV\r\n"
        + "06dKCqM7JsHnX+hdJ+EKZpiQzaQEOAWCPkvivdjmjYxCpnECVboyn6qAvgYIMCgb\r\n"
        + "QaydZMgVoIViOv0R8G7EwRP82LSnmlBaIbU+LQsYPTO3LYxQVjSrFrD0WBIeS0FT\r\n"
        + "1ZNJY4yetvNM4ps5ie8G7al888PCXptAe2g+Mk2QRsopqXFAIgkYYYkMvBBRkcft\r\n"
        + "mQIDAQAB\r\n"
        + "-----END PUBLIC KEY-----")
    {
        var block = PemEncoding.Find(publicKeyPem.AsSpan());
        var der = Convert.FromBase64String(publicKeyPem[block.Base64Data]);
        return Base64Url.EncodeToString(SHA256.HashData(der));
    }
}
