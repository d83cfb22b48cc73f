/*
 * Holds a public key as a constant string in PEM text.
 */
namespace Eldalia.Core.Licensing;

/// <summary>
/// Public key.
/// </summary>
public static class LicensePublicKey
{
    /// <summary>
    /// Each base64 line and the BEGIN marker end in CRLF, and the END marker has none, so the text
    /// stays one exact PEM block; any edit to it changes or breaks the key.
    /// </summary>
    public const string Pem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA0JUEabC+3k0Oe2arF001\r\n" +
        "5DswotC9jYBaoKWDqVDVSCObzCA0uJc9AOUUgA1Noh4HdYVZKbptqJ4h9RI5IMAA\r\n" +
        "3MwYLZJhHtkZlh1CGH8gCq7D9FHLg5LRGLUNpjX6Bj9r3Rhy5bU7Hu3JlU+5yrSV\r\n" +
        "06dKCqM7JsHnX+hdJ+EKZpiQzaQEOAWCPkvivdjmjYxCpnECVboyn6qAvgYIMCgb\r\n" +
        "QaydZMgVoIViOv0R8G7EwRP82LSnmlBaIbU+LQsYPTO3LYxQVjSrFrD0WBIeS0FT\r\n" +
        "1ZNJY4yetvNM4ps5ie8G7al888PCXptAe2g+Mk2QRsopqXFAIgkYYYkMvBBRkcft\r\n" +
        "mQIDAQAB\r\n" +
        "-----END PUBLIC KEY-----";
}
