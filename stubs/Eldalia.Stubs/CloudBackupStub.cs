// Stand-in for the Cloud Backup server: the routes CloudBackupService calls, state in memory, and
// the server half of the opaque_bridge stand-in (stubs/opaque_bridge). An account belongs to the
// Bearer licence; it keeps what registration uploaded (salt || verifier) and the latest backup.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Eldalia.Stubs;

public sealed class CloudBackupStub
{
    private const string SessionHeader = "X-Cloud-Session";

    private sealed class Account
    {
        public required string CredentialId;
        public byte[] Upload = [];
        public Backup? Backup;
    }

    private sealed record Backup(string BackupId, string Vault, string WrappedKey, DateTimeOffset UpdatedAt);

    private sealed record Login(string License, byte[] Finalization);

    public sealed record Message(string? Request, string? Upload, string? RewrappedKey, string? LoginId, string? Finalization);

    public sealed record Put(string BackupId, string? ExpectedBackupId, string Vault, string WrappedKey);

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = [];
    private readonly Dictionary<string, string> _registrations = [];
    private readonly Dictionary<string, Login> _logins = [];
    private readonly Dictionary<string, string> _sessions = [];

    public void Map(WebApplication app)
    {
        app.MapGet("/v1/backup/status", (HttpContext http) => Run(http, false, (license, account) => Results.Json(new
        {
            registered = account is not null,
            exists = account?.Backup is not null,
            updatedAt = account?.Backup?.UpdatedAt,
            credentialId = account?.CredentialId,
            backupId = account?.Backup?.BackupId,
        })));

        app.MapPost("/v1/opaque/register/start", (HttpContext http, Message body) => Run(http, false, (license, account) =>
        {
            // Only a logged-in session may set a new password on an existing account.
            if (account is not null && !HasSession(http, license)) return Error(401, "login_failed");
            _registrations[license] = account?.CredentialId ?? Token();
            return Results.Json(new { credentialId = _registrations[license], response = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) });
        }));

        app.MapPost("/v1/opaque/register/finish", (HttpContext http, Message body) => Run(http, false, (license, account) =>
        {
            if (!_registrations.Remove(license, out var credentialId)) return Error(400, "bad_request");
            account ??= _accounts[license] = new Account { CredentialId = credentialId };
            account.Upload = Convert.FromBase64String(body.Upload!);
            if (body.RewrappedKey is not null && account.Backup is not null)
                account.Backup = account.Backup with { WrappedKey = body.RewrappedKey };
            return Results.Json(new { });
        }));

        app.MapPost("/v1/opaque/login/start", (HttpContext http, Message body) => Run(http, true, (license, account) =>
        {
            var clientNonce = Convert.FromBase64String(body.Request!);
            var serverNonce = RandomNumberGenerator.GetBytes(32);
            var salt = account!.Upload[..32];
            var verifier = account.Upload[32..];
            var loginId = Token();
            _logins[loginId] = new Login(license, Mac(verifier, "client", clientNonce, serverNonce));
            var response = salt.Concat(serverNonce).Concat(Mac(verifier, "server", clientNonce, serverNonce)).ToArray();
            return Results.Json(new { credentialId = account.CredentialId, response = Convert.ToBase64String(response), loginId });
        }));

        app.MapPost("/v1/opaque/login/finish", (HttpContext http, Message body) => Run(http, true, (license, account) =>
        {
            if (!_logins.Remove(body.LoginId ?? "", out var login) || login.License != license ||
                !CryptographicOperations.FixedTimeEquals(login.Finalization, Convert.FromBase64String(body.Finalization ?? "")))
            {
                return Error(401, "login_failed");
            }
            var session = Token();
            _sessions[session] = license;
            return Results.Json(new { session });
        }));

        app.MapGet("/v1/backup", (HttpContext http) => Run(http, true, (license, account) =>
            !HasSession(http, license) ? Error(401, "login_failed")
            : account!.Backup is not { } backup ? Error(404, "no_backup")
            : Results.Json(new { backupId = backup.BackupId, vault = backup.Vault, wrappedKey = backup.WrappedKey, updatedAt = backup.UpdatedAt })));

        app.MapPut("/v1/backup", (HttpContext http, Put body) => Run(http, true, (license, account) =>
        {
            if (!HasSession(http, license)) return Error(401, "login_failed");
            if (body.ExpectedBackupId != account!.Backup?.BackupId) return Error(409, "conflict");
            account.Backup = new Backup(body.BackupId, body.Vault, body.WrappedKey, DateTimeOffset.UtcNow);
            return Results.Json(new { backupId = body.BackupId, updatedAt = account.Backup.UpdatedAt });
        }));

        // Deleting removes the backup and the cloud password: the account is gone.
        app.MapDelete("/v1/backup", (HttpContext http) => Run(http, true, (license, account) =>
        {
            if (!HasSession(http, license)) return Error(401, "login_failed");
            _accounts.Remove(license);
            return Results.Json(new { });
        }));
    }

    // Every route needs a Bearer licence; `registered` routes also need its account.
    private IResult Run(HttpContext http, bool registered, Func<string, Account?, IResult> handle)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || header.Length == 7)
        {
            return Error(401, "license_invalid");
        }
        var license = header[7..];
        lock (_gate)
        {
            var account = _accounts.GetValueOrDefault(license);
            return registered && account is null ? Error(404, "not_registered") : handle(license, account);
        }
    }

    private bool HasSession(HttpContext http, string license) =>
        _sessions.GetValueOrDefault(http.Request.Headers[SessionHeader].ToString()) == license;

    private static byte[] Mac(byte[] verifier, string label, byte[] clientNonce, byte[] serverNonce) =>
        HMACSHA256.HashData(verifier, (byte[])[.. Encoding.ASCII.GetBytes(label), .. clientNonce, .. serverNonce]);

    private static string Token() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);
}
