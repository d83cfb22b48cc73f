/*
 * Checks the one-time-code generator against published TOTP and HOTP vectors. It also checks that
 * otpauth URIs parse into pads and round-trip through Build and Parse, and that a URI survives
 * being encoded as a QR PNG and read back. The QR round trip uses a small PNG unpacker of the
 * test's own. That unpacker turns the encoder's bitmap into one grayscale byte per pixel for
 * QrReader.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Eldalia.Core.Models;
using Eldalia.Core.Services;

namespace Eldalia.Tests;

public class OtpTests
{
    private static string Base32(string ascii) => OtpNet.Base32Encoding.ToString(Encoding.ASCII.GetBytes(ascii));

    // RFC 6238 appendix B, 8 digits, 30 s steps.
    [Theory]
    [InlineData(OtpAlgorithm.Sha1, "12345678901234567890", 59, "94287082")]
    [InlineData(OtpAlgorithm.Sha256, "12345678901234567890123456789012", 1111111109, "68084774")]
    [InlineData(OtpAlgorithm.Sha512, "1234567890123456789012345678901234567890123456789012345678901234", 20000000000, "47863826")]
    public void TotpMatchesRfc6238(OtpAlgorithm algorithm, string key, long unixTime, string expected)
    {
        // Period is left at its default, so the 30-second step comes from the pad's default value.
        var pad = new OtpPad { Type = OtpType.Totp, Algorithm = algorithm, Digits = 8 };
        var code = new OtpGenerator().Generate(pad, Base32(key), DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime);
        Assert.Equal(expected, code);
    }

    // RFC 4226 appendix D.
    [Fact]
    public void HotpMatchesRfc4226AndFollowsTheCounter()
    {
        // Digits is not set, yet the expected codes have six digits, so six is the pad's default.
        var pad = new OtpPad { Type = OtpType.Hotp, Counter = 0 };
        var generator = new OtpGenerator();
        Assert.Equal("755224", generator.Generate(pad, Base32("12345678901234567890")));
        pad.Counter = 9;
        // The secret is lowercase and broken up by spaces and a hyphen. The expected code shows
        // the generator accepts that form.
        Assert.Equal("520489", generator.Generate(pad, "gezd gnbv-gy3t qojq gezd gnbv gy3t qojq"));
    }

    [Fact]
    public void ParseReadsLabelIssuerAndParameters()
    {
        // There is no issuer parameter, so the issuer comes from the label's part before the
        // colon, with %20 decoded to a space. AccountNameDisplay falls back to the account name.
        var (pad, secret) = OtpAuthUri.Parse(
            "otpauth://hotp/ACME%20Co:alice@example.com?secret=JBFHX9CSUMMI2IFV&algorithm=SHA256&digits=8&counter=7");

        Assert.Equal(OtpType.Hotp, pad.Type);
        Assert.Equal("ACME Co", pad.Issuer);
        Assert.Equal("alice@example.com", pad.AccountName);
        Assert.Equal("alice@example.com", pad.AccountNameDisplay);
        Assert.Equal(OtpAlgorithm.Sha256, pad.Algorithm);
        Assert.Equal(8, pad.Digits);
        Assert.Equal(7, pad.Counter);
        Assert.Equal("JBFHX9CSUMMI2IFV", secret);
    }

    [Theory]
    [InlineData(OtpType.Totp)]
    [InlineData(OtpType.Hotp)]
    public void BuildThenParseGivesThePadBack(OtpType type)
    {
        var pad = new OtpPad
        {
            Type = type, Issuer = "ACME", AccountName = "bob", Algorithm = OtpAlgorithm.Sha512,
            Digits = 7, Period = 60, Counter = 42,
        };

        var (parsed, secret) = OtpAuthUri.Parse(OtpAuthUri.Build(pad, "JBFHX9CSUMMI2IFV"));

        Assert.Equal(("ACME", "bob", OtpAlgorithm.Sha512, 7, "JBFHX9CSUMMI2IFV"),
            (parsed.Issuer, parsed.AccountName, parsed.Algorithm, parsed.Digits, secret));
        // Only the field that belongs to the type survives the round trip. A TOTP pad keeps Period
        // 60 and comes back with Counter 0. An HOTP pad keeps Counter 42 and comes back with
        // Period 30.
        Assert.Equal(type == OtpType.Totp ? (60, 0L) : (30, 42L), (parsed.Period, parsed.Counter));
    }

    [Theory]
    [InlineData("")]
    [InlineData("https://example.com/?secret=JBFHX9CSUMMI2IFV")]
    public void ParseRefusesWhatIsNotAnOtpauthUri(string text)
    {
        // Both an empty string and a URI with another scheme are refused with FormatException
        // rather than a null result.
        Assert.Throws<FormatException>(() => OtpAuthUri.Parse(text));
    }

    [Fact]
    public void QrCodeFromEncoderReadsBackAsThePad()
    {
        var uri = "otpauth://totp/ACME:carol?secret=JBFHX9CSUMMI2IFV&issuer=ACME";
        var (gray, width, height) = DecodePng(new QrEncoder().EncodePng(uri, 4));

        // DecodeGray can return null, and the null-forgiving operator assumes it does not here.
        var (pad, secret) = OtpAuthUri.Parse(QrReader.DecodeGray(gray, width, height)!);

        Assert.Equal(("ACME", "carol", "JBFHX9CSUMMI2IFV"), (pad.Issuer, pad.AccountName, secret));
    }

    // QRCoder writes 1-bit grayscale rows with no filter: enough to unpack them here.
    private static (byte[] Gray, int Width, int Height) DecodePng(byte[] png)
    {
        // The 8-byte PNG signature is followed by IHDR's 4-byte length and 4-byte type, so width
        // starts at offset 16 and height at offset 20.
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        int height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        var idat = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so the next
        // chunk is 12 + length further on. The data of every IDAT chunk is joined into a single
        // zlib stream.
        for (int i = 8; i < png.Length; i += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i)))
        {
            if (Encoding.ASCII.GetString(png, i + 4, 4) == "IDAT")
                idat.Write(png, i + 8, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i)));
        }
        idat.Position = 0;
        var rows = new MemoryStream();
        new ZLibStream(idat, CompressionMode.Decompress).CopyTo(rows);
        var raw = rows.ToArray();
        // Each row is one filter byte plus one bit per pixel rounded up to whole bytes. For
        // example, width 25 gives (25+7)/8 + 1 = 5 bytes.
        int stride = (width + 7) / 8 + 1;
        var gray = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            // A filter byte of 0 means the row is stored raw, the only case this unpacker handles.
            Assert.Equal(0, raw[y * stride]);
            for (int x = 0; x < width; x++)
                gray[y * width + x] = (byte)(((raw[y * stride + 1 + x / 8] >> (7 - x % 8)) & 1) * 255);
        }
        return (gray, width, height);
    }
}
