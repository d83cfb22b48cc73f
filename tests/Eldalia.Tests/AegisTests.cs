/*
 * Checks AegisVaultService and AegisEntryMapper with round trips. An encrypted export must decrypt
 * only with its own password and keep every pad field, a hand-built unencrypted vault must read
 * without a password, and text that is not JSON must make IsEncrypted throw a JsonException.
 */
using System.Text;
using System.Text.Json;
using Eldalia.Core.Models;
using Eldalia.Core.Services;

namespace Eldalia.Tests;

public class AegisTests
{
    private readonly AegisVaultService _aegis = new();

    [Fact]
    public void ExportedVaultImportsWithItsPasswordOnly()
    {
        var pad = new OtpPad { Type = OtpType.Hotp, Issuer = "ACME", AccountName = "dave", Note = "desk", Digits = 8, Counter = 3 };
        var json = _aegis.ExportEncrypted([AegisEntryMapper.FromPad(pad, "JBSWY3DPEHPK3PXP")], "correct horse");

        Assert.True(_aegis.IsEncrypted(json));
        // A wrong password is expected to give null rather than throw, which is how the test tells
        // the two passwords apart.
        Assert.Null(_aegis.Decrypt(json, "wrong horse"));
        var (imported, secret) = AegisEntryMapper.ToPad(Assert.Single(_aegis.Decrypt(json, "correct horse")!));
        // Only AccountName was set on the exported pad, yet the test expects AccountNameDisplay to
        // come back as "dave" too.
        Assert.Equal((OtpType.Hotp, "ACME", "dave", "dave", "desk", 8, 3L, "JBSWY3DPEHPK3PXP"),
            (imported.Type, imported.Issuer, imported.AccountName, imported.AccountNameDisplay, imported.Note,
                imported.Digits, imported.Counter, secret));
    }

    [Fact]
    public void PlainVaultReadsWithoutPassword()
    {
        // The entry's name is "ACME:erin" and its issuer is ACME. The test expects ToPad to give
        // the account as "erin" and to turn the null note into an empty string.
        var db = """{"version":2,"entries":[{"type":"totp","uuid":"1","name":"ACME:erin","issuer":"ACME","note":null,"icon":null,"info":{"secret":"JBSWY3DPEHPK3PXP","algo":"sha256","digits":6,"period":60}}]}""";
        // The header's slots and params are both null, and the test expects IsEncrypted to treat
        // such a file as plain.
        var json = JsonSerializer.Serialize(new
        {
            version = 1,
            header = new { slots = (object?)null, @params = (object?)null },
            db = Convert.ToBase64String(Encoding.UTF8.GetBytes(db)),
        });

        Assert.False(_aegis.IsEncrypted(json));
        var (pad, _) = AegisEntryMapper.ToPad(Assert.Single(_aegis.ReadUnencrypted(json)));
        Assert.Equal(("erin", OtpAlgorithm.Sha256, 60, ""), (pad.AccountName, pad.Algorithm, pad.Period, pad.Note));
    }

    [Fact]
    public void InvalidFileIsRefused()
    {
        Assert.ThrowsAny<JsonException>(() => _aegis.IsEncrypted("not a vault"));
    }
}
