/*
 * Builds RS256-style licence tokens signed with a key pair that belongs to the tests, then checks
 * two things. First, which status the validator gives for valid, out-of-window, forged and broken
 * tokens. Second, how the OAuth licence provider handles sign-in, stored licences and the sign-up
 * prompt. Both test classes share the static Key and Validator, so every token from Token verifies
 * against Validator unless another key is passed in. Sign-in runs against the base class's Server
 * through a browser double that makes the portal's redirect calls itself.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Licensing;

namespace Eldalia.Tests;

public class LicenseKeyValidatorTests
{
    // A key pair of the tests' own: no key is made for the product's licence check.
    internal static readonly RSA Key = RSA.Create(2048);
    internal static readonly LicenseKeyValidator Validator = new(Key.ExportSubjectPublicKeyInfoPem());

    /// <summary>
    /// The times are offsets from now, so a negative notBefore puts nbf in the past. The alg
    /// parameter only changes the header text: the token is still signed with RS256, which lets a
    /// test send a correct signature under a header that names another algorithm.
    /// </summary>
    internal static string Token(TimeSpan notBefore, TimeSpan expires, RSA? key = null, string alg = "RS256")
    {
        var now = DateTimeOffset.UtcNow;
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg, typ = "JWT" }));
        var claims = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = "contact-1", subscription_id = "sub-1", email = "pat@example.com",
            nbf = (now + notBefore).ToUnixTimeSeconds(), exp = (now + expires).ToUnixTimeSeconds(),
        }));
        // SHA-256 with PKCS#1 v1.5 padding over the ASCII bytes of "header.claims" is the RS256
        // signing input. A key other than Key gives a signature that fails against Validator's
        // public key.
        var signature = (key ?? Key).SignData(Encoding.ASCII.GetBytes($"{header}.{claims}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{header}.{claims}.{Base64Url.EncodeToString(signature)}";
    }

    [Fact]
    public void ValidLicenceGivesItsInfo()
    {
        var validation = Validator.Validate(Token(TimeSpan.FromHours(-1), TimeSpan.FromDays(365)), DateTimeOffset.UtcNow);

        Assert.Equal(LicenseStatus.Valid, validation.Status);
        Assert.Equal(("contact-1", "sub-1", "pat@example.com"), (validation.Info.ContactId, validation.Info.SubscriptionId, validation.Info.ContactEmail));
    }

    /// <summary>
    /// Each row is a pair of hour offsets. For the first, nbf is now+1h and exp is now+2h, so the
    /// check falls before the window and gives NotYetValid. For the second, nbf is now-2h and exp
    /// is now-1h, so the check falls after the window and gives Expired.
    /// </summary>
    [Theory]
    [InlineData(1, 2, LicenseStatus.NotYetValid)]
    [InlineData(-2, -1, LicenseStatus.Expired)]
    public void LicenceOutsideItsWindowIsRefused(int notBeforeHours, int expiresHours, LicenseStatus expected)
    {
        var token = Token(TimeSpan.FromHours(notBeforeHours), TimeSpan.FromHours(expiresHours));
        Assert.Equal(expected, Validator.Validate(token, DateTimeOffset.UtcNow).Status);
    }

    [Fact]
    public void ForgedOrBrokenLicenceIsRefused()
    {
        var now = DateTimeOffset.UtcNow;
        var valid = Token(TimeSpan.Zero, TimeSpan.FromDays(1));
        var parts = valid.Split('.');
        var otherClaims = Token(TimeSpan.Zero, TimeSpan.FromDays(9)).Split('.')[1];

        Assert.Equal(LicenseStatus.BadSignature, Validator.Validate(Token(TimeSpan.Zero, TimeSpan.FromDays(1), RSA.Create(2048)), now).Status);
        Assert.Equal(LicenseStatus.BadSignature, Validator.Validate($"{parts[0]}.{otherClaims}.{parts[2]}", now).Status);
        Assert.Equal(LicenseStatus.Malformed, Validator.Validate("not a licence", now).Status);
        // This also keeps the original signature over different claims, yet the test expects
        // Malformed rather than BadSignature. So these claims are refused as malformed whether or
        // not the signature matches.
        Assert.Equal(LicenseStatus.Malformed, Validator.Validate($"{parts[0]}.e30.{parts[2]}", now).Status);
        // The signature here is valid, so the Malformed result depends only on the header naming
        // an algorithm other than RS256.
        Assert.Equal(LicenseStatus.Malformed, Validator.Validate(Token(TimeSpan.Zero, TimeSpan.FromDays(1), alg: "none"), now).Status);
    }
}

public class LicenseSignInTests : CloudTestBase
{
    private sealed class Store : ILicenseStore
    {
        public string? Value;
        public string? Load() => Value;
        public void Save(string license) => Value = license;
        public void Clear() => Value = null;
    }

    /// <summary>A browser that follows the portal's redirect back to the loopback, as a signed-in person's would.</summary>
    private sealed class Browser(Func<Uri, Uri>? changeRedirect = null, bool follow = true) : LoopbackAuthorizationBrowser
    {
        /// <summary>
        /// Returns at once and makes the calls on a background task. It asks for the authorization
        /// URL with redirects turned off and reads the Location header. It then requests that
        /// callback URL, changed by changeRedirect if one is given, so the provider's loopback
        /// listener gets its answer. When follow is false, no callback ever arrives.
        /// </summary>
        protected override Task OpenBrowserAsync(Uri url)
        {
            if (follow)
            {
                _ = Task.Run(async () =>
                {
                    using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                    var redirect = (await http.GetAsync(url)).Headers.Location!;
                    await http.GetAsync(changeRedirect?.Invoke(redirect) ?? redirect);
                });
            }
            return Task.CompletedTask;
        }
    }

    private readonly Store _store = new();

    private OAuthLicenseProvider Provider(Browser browser) =>
        new(new HttpClient(), browser, _store, new LicenseEndpoints(Server, Server), LicenseKeyValidatorTests.Validator, TimeProvider.System);

    [Theory]
    [InlineData(LicenseSignInError.NoEntitlement)]
    [InlineData(LicenseSignInError.Failed)]
    [InlineData(LicenseSignInError.Cancelled)]
    public async Task SignInAgainstTheStandInGetsNoLicence(LicenseSignInError expected)
    {
        // For Failed, everything from "&state=" onward is cut off and replaced with state=another,
        // so the callback's state cannot match. For Cancelled, no callback comes and the 1-second
        // token cancels the wait. The default browser completes the round trip, and the server's
        // answer yields NoEntitlement.
        var browser = expected switch
        {
            LicenseSignInError.Failed => new Browser(uri => new Uri(uri.AbsoluteUri.Split("&state=")[0] + "&state=another")),
            LicenseSignInError.Cancelled => new Browser(follow: false),
            _ => new Browser(),
        };
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(expected == LicenseSignInError.Cancelled ? 1 : 30));

        var error = await Assert.ThrowsAsync<LicenseSignInException>(() => Provider(browser).SignInAsync(cancel.Token));

        Assert.Equal(expected, error.Error);
        // No error path may leave a licence in the store.
        Assert.Null(_store.Value);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData(-1, false)]
    [InlineData(1, true)]
    public async Task StoredLicenceIsGivenOnlyWhileValid(int? expiresInDays, bool given)
    {
        // With null the store is empty. With -1 the token ran from two days ago to one day ago, so
        // it has expired and no licence is returned. With 1 it is still inside its window, and the
        // stored string is returned unchanged.
        _store.Value = expiresInDays is { } days ? LicenseKeyValidatorTests.Token(TimeSpan.FromDays(-2), TimeSpan.FromDays(days)) : null;

        var license = await Provider(new Browser()).GetLicenseAsync();

        Assert.Equal(given ? _store.Value : null, license);
    }

    [Fact]
    public async Task NoSubscriptionOffersTheSignUpPage()
    {
        var device = NewDevice(licence: null);
        var flow = new CloudBackupFlow(device.Cloud, device.Repository, device.Device.Lock, device.Ui, device.Settings,
            Provider(new Browser()), device.Sync);

        // With no licence on the device, sign-in returns false after showing the no-subscription
        // prompt once and opening the sign-up page once.
        Assert.False(await flow.SignInAsync());

        Assert.Equal((1, 1), (device.Ui.NoSubscriptionPrompts, device.Ui.SignupPagesOpened));
    }
}
