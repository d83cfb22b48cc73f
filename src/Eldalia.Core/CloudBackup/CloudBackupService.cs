/*
 * Runs the client side of the cloud backup. It logs in or registers over OPAQUE, derives a wrap
 * key from the resulting export key, encrypts the vault under a random backup key, and stores that
 * key wrapped with the vault hash, credential id and backup id. Each public flow fetches the
 * license first and then reads the server status, which decides whether to register, refuse or
 * skip work. Every request goes through SendAsync, which attaches the license and an optional
 * session and turns error replies into CloudBackupException. Key byte arrays are zeroed in finally
 * blocks once a flow no longer needs them.
 */
using System.Security.Cryptography;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Eldalia.Core.Models.Aegis;
using Eldalia.Core.Services;

namespace Eldalia.Core.CloudBackup;

/// <summary>
/// The wire flows. The password is only used as OPAQUE input on this machine,
/// and the vault only ever leaves encrypted under a fresh backup key.
/// </summary>
public sealed class CloudBackupService : ICloudBackupService
{
    /// <summary>
    /// Carries the session token returned by the login finish step; SendAsync adds it only when a
    /// session is passed, so the status and OPAQUE start calls go out with the license alone.
    /// </summary>
    private const string SessionHeader = "X-Cloud-Session";
    /// <summary>
    /// Upper bound on SyncAsync upload attempts; every attempt after the first follows a Conflict
    /// reply, and when all four are used up SyncAsync throws Conflict.
    /// </summary>
    private const int MaxSyncAttempts = 4;

    /// <summary>
    /// SendAsync passes relative paths such as /v1/backup, so this client needs a BaseAddress or
    /// HttpClient rejects the request.
    /// </summary>
    private readonly HttpClient http;
    private readonly IOpaqueClient opaque;
    private readonly IAegisVaultService aegis;
    private readonly ILicenseProvider licenses;

    public CloudBackupService(
        HttpClient http, IOpaqueClient opaque, IAegisVaultService aegis, ILicenseProvider licenses)
    {
        this.http = http;
        this.opaque = opaque;
        this.aegis = aegis;
        this.licenses = licenses;
    }

    public async Task<CloudBackupStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // Status needs only the license, so this call never asks for the password.
        var license = await RequireLicenseAsync(cancellationToken);
        return ReadStatus(await SendAsync(HttpMethod.Get, "/v1/backup/status", license, null, null, cancellationToken));
    }

    /// <inheritdoc />
    public async Task<CloudBackupInfo> BackUpAsync(
        string password, IReadOnlyList<AegisEntry> entries, CancellationToken cancellationToken = default)
    {
        var license = await RequireLicenseAsync(cancellationToken);
        // The status is read before anything else because it decides whether to register and
        // supplies the backup id the upload expects to replace.
        var status = await StatusAsync(license, cancellationToken);

        // First backup: creating the account *is* the registration.
        if (!status.Registered)
        {
            // Registration runs without a session or rewrap callback, and its export key is
            // discarded at once because the login that follows yields the export key actually used
            // for wrapping.
            var created = await RegisterAsync(license, password, null, null, cancellationToken);
            Zero(created.ExportKey);
        }

        var login = await LoginAsync(license, password, cancellationToken);
        var wrapKey = CloudBackupCrypto.DeriveWrapKey(login.ExportKey);
        // A fresh random backup key for each backup, so no two uploads share an encryption key.
        var backupKey = CloudBackupCrypto.NewBackupKey();
        try
        {
            var backupId = CloudBackupCrypto.NewBackupId();
            var vault = aegis.ExportEncrypted(entries, CloudBackupCrypto.AegisPassword(backupKey));
            var hash = CloudBackupCrypto.HashVault(vault);
            // The hash, credential id and backup id passed here must match what Unwrap is later
            // given, or restore reports Tampered.
            var wrapped = CloudBackupCrypto.Wrap(wrapKey, backupKey, hash, login.CredentialId, backupId);

            // expectedBackupId is the id the status reported (null before the first backup); a
            // Conflict reply propagates from here, as this flow does not retry the way SyncAsync
            // does.
            await SendAsync(HttpMethod.Put, "/v1/backup", license, login.Session,
                new { backupId, expectedBackupId = status.BackupId, vault, wrappedKey = Convert.ToBase64String(wrapped) },
                cancellationToken);
            // The timestamp comes from the local clock, not from the server.
            return new CloudBackupInfo(backupId, DateTimeOffset.UtcNow);
        }
        finally
        {
            // If LoginAsync throws, no key exists yet and this try is never entered.
            Zero(wrapKey, backupKey, login.ExportKey);
        }
    }

    /// <inheritdoc />
    public async Task<CloudRestoreResult> RestoreAsync(string password, CancellationToken cancellationToken = default)
    {
        var license = await RequireLicenseAsync(cancellationToken);
        var status = await StatusAsync(license, cancellationToken);
        if (!status.Registered)
        {
            // Both checks run before login, so a missing account or backup is reported without
            // running OPAQUE.
            throw new CloudBackupException(CloudBackupError.NotRegistered);
        }
        if (!status.BackupExists)
        {
            throw new CloudBackupException(CloudBackupError.NoBackup);
        }

        var login = await LoginAsync(license, password, cancellationToken);
        var wrapKey = CloudBackupCrypto.DeriveWrapKey(login.ExportKey);
        UnwrappedBackupKey? unwrapped = null;
        try
        {
            var download = await DownloadAsync(license, login.Session, cancellationToken);
            // Unwrap checks the wrapped key and the vault hash before any decryption is attempted.
            unwrapped = Unwrap(wrapKey, download, login.CredentialId);

            // A null result from Decrypt is treated as tampering rather than as an empty vault.
            var content = aegis.Decrypt(
                download.Vault, CloudBackupCrypto.AegisPassword(unwrapped.BackupKey))
                ?? throw new CloudBackupException(CloudBackupError.Tampered);
            return new CloudRestoreResult(content, download.BackupId, download.UpdatedAt);
        }
        finally
        {
            // unwrapped stays null when the download or unwrap throws, which Zero skips.
            Zero(wrapKey, login.ExportKey, unwrapped?.BackupKey);
        }
    }

    /// <inheritdoc />
    public async Task<CloudSyncResult> SyncAsync(
        string password,
        string? knownBackupId,
        bool localChanged,
        Func<AegisVaultContent, CloudSyncPlan> reconcile,
        CancellationToken cancellationToken = default)
    {
        var license = await RequireLicenseAsync(cancellationToken);
        var status = await StatusAsync(license, cancellationToken);
        if (!status.Registered)
        {
            throw new CloudBackupException(CloudBackupError.NotRegistered);
        }

        // Nothing on our side changed and the cloud is where we think it is:
        // no need to pull the blob or push ourselves back.
        if (status.BackupId == knownBackupId && !localChanged)
        {
            // Example: knownBackupId "abc", server id "abc" and localChanged false returns here
            // with both flags false. With no backup at all, both ids are null, so an unchanged
            // device also stops here.
            return new CloudSyncResult(status.BackupId, status.UpdatedAt, false, false);
        }

        var login = await LoginAsync(license, password, cancellationToken);
        var wrapKey = CloudBackupCrypto.DeriveWrapKey(login.ExportKey);
        try
        {
            // Each iteration re-downloads the server copy when one exists and reconciles against
            // it, so a retry always merges onto the latest write.
            for (var attempt = 0; attempt < MaxSyncAttempts; attempt++)
            {
                AegisVaultContent? current = null;
                string? currentId = null;
                DateTimeOffset? currentUpdatedAt = null;

                // Without a backup, current, currentId and currentUpdatedAt stay null, and
                // reconcile receives null despite its non-nullable parameter type.
                if (status.BackupExists)
                {
                    var download = await DownloadAsync(license, login.Session, cancellationToken);
                    var unwrapped = Unwrap(wrapKey, download, login.CredentialId);
                    try
                    {
                        current = aegis.DecryptContent(
                            download.Vault, CloudBackupCrypto.AegisPassword(unwrapped.BackupKey))
                            ?? throw new CloudBackupException(CloudBackupError.Tampered);
                    }
                    finally
                    {
                        // The downloaded backup key is only needed for decryption; the upload
                        // below always uses a new one.
                        Zero(unwrapped.BackupKey);
                    }
                    currentId = download.BackupId;
                    currentUpdatedAt = download.UpdatedAt;
                }

                // The result flags read true,false when reconcile declines to upload and true,true
                // after an upload.
                var plan = reconcile(current!);
                if (!plan.Upload)
                {
                    return new CloudSyncResult(currentId, currentUpdatedAt, true, false);
                }

                // Every upload is encrypted under a fresh backup key.
                var backupKey = CloudBackupCrypto.NewBackupKey();
                try
                {
                    var backupId = CloudBackupCrypto.NewBackupId();
                    var vault = aegis.ExportEncrypted(plan.Merged, CloudBackupCrypto.AegisPassword(backupKey));
                    var wrapped = CloudBackupCrypto.Wrap(
                        wrapKey, backupKey, CloudBackupCrypto.HashVault(vault), login.CredentialId, backupId);
                    try
                    {
                        // expectedBackupId is the id just downloaded, or null when none existed,
                        // so the server can detect a write made in between.
                        await SendAsync(HttpMethod.Put, "/v1/backup", license, login.Session,
                            new { backupId, expectedBackupId = currentId, vault,
                                wrappedKey = Convert.ToBase64String(wrapped) },
                            cancellationToken);
                    }
                    catch (CloudBackupException ex) when (ex.Error == CloudBackupError.Conflict)
                    {
                        // Someone else wrote since we looked: redo the merge on
                        // top of their copy instead of trampling it.
                        status = await StatusAsync(license, cancellationToken);
                        // Trace: attempt 0 conflicts, the status is refreshed, and attempt 1
                        // downloads the other writer's copy and reconciles again; the finally
                        // below still zeroes this attempt's backup key before the loop continues.
                        continue;
                    }
                    return new CloudSyncResult(backupId, DateTimeOffset.UtcNow, true, true);
                }
                finally
                {
                    Zero(backupKey);
                }
            }
            // Reached only after MaxSyncAttempts consecutive conflicts.
            throw new CloudBackupException(CloudBackupError.Conflict);
        }
        finally
        {
            Zero(wrapKey, login.ExportKey);
        }
    }

    /// <inheritdoc />
    public async Task ChangePasswordAsync(
        string oldPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        var license = await RequireLicenseAsync(cancellationToken);
        var status = await StatusAsync(license, cancellationToken);
        if (!status.Registered)
        {
            throw new CloudBackupException(CloudBackupError.NotRegistered);
        }

        // The old password must log in first; that login's session authorizes re-registration and
        // its export key unwraps the current backup key.
        var login = await LoginAsync(license, oldPassword, cancellationToken);
        var oldWrapKey = CloudBackupCrypto.DeriveWrapKey(login.ExportKey);
        UnwrappedBackupKey? unwrapped = null;
        byte[]? newWrapKey = null;
        try
        {
            Download? download = null;
            // Without a backup there is nothing to rewrap, so download and unwrapped stay null and
            // the callback below returns null.
            if (status.BackupExists)
            {
                download = await DownloadAsync(license, login.Session, cancellationToken);
                unwrapped = Unwrap(oldWrapKey, download, login.CredentialId);
            }

            // The vault itself doesn't change: only what the DEK is wrapped
            // with does. The rewrap rides along the re-registration so the new
            // password never meets the server without its backup key.
            var registration = await RegisterAsync(license, newPassword, login.Session,
                newExportKey =>
                {
                    if (unwrapped is null || download is null)
                    {
                        return null;
                    }
                    // Stored in the outer variable so the finally block can zero it after
                    // RegisterAsync returns or throws.
                    newWrapKey = CloudBackupCrypto.DeriveWrapKey(newExportKey);
                    // The same backup key, vault hash and backup id are wrapped again, so the
                    // stored vault stays valid under the new password without being re-uploaded.
                    var wrapped = CloudBackupCrypto.Wrap(
                        newWrapKey, unwrapped.BackupKey, unwrapped.VaultHash, login.CredentialId, download.BackupId);
                    return Convert.ToBase64String(wrapped);
                },
                cancellationToken);
            // The new export key was only needed inside the callback.
            Zero(registration.ExportKey);
        }
        finally
        {
            // Covers keys from both passwords; any of them may still be null if the flow failed
            // early.
            Zero(oldWrapKey, login.ExportKey, unwrapped?.BackupKey, newWrapKey);
        }
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string password, CancellationToken cancellationToken = default)
    {
        var license = await RequireLicenseAsync(cancellationToken);
        var status = await StatusAsync(license, cancellationToken);
        if (!status.Registered)
        {
            throw new CloudBackupException(CloudBackupError.NotRegistered);
        }

        // The login proves the password and yields the session; the export key has no use here, so
        // it is zeroed at once.
        var login = await LoginAsync(license, password, cancellationToken);
        Zero(login.ExportKey);
        await SendAsync(HttpMethod.Delete, "/v1/backup", license, login.Session, null, cancellationToken);
    }

    // -- Flows ------------------------------------------------------------------

    private async Task<LoginResult> LoginAsync(
        string license, string passphrase, CancellationToken ct)
    {
        // The password bytes live only within this method and are zeroed in the finally block on
        // every path.
        var password = CloudBackupCrypto.PasswordBytes(passphrase);
        try
        {
            var start = opaque.LoginStart(password);
            var started = await SendAsync(HttpMethod.Post, "/v1/opaque/login/start", license, null,
                new { request = Convert.ToBase64String(start.Request) }, ct);
            // The credential id is also fed to LoginFinish, so the client's key derivation is tied
            // to the id the server named.
            var credentialId = started.GetProperty("credentialId").GetString()!;

            OpaqueLoginFinish finish;
            try
            {
                // Only a local OPAQUE failure maps to WrongPassword here; a server reply of
                // login_failed reaches the same error through MapError.
                finish = opaque.LoginFinish(
                    password, start.State,
                    Convert.FromBase64String(started.GetProperty("response").GetString()!),
                    Encoding.UTF8.GetBytes(credentialId));
            }
            catch (OpaqueException)
            {
                // A wrong password ends here: the OPAQUE envelope simply
                // refuses to open.
                throw new CloudBackupException(CloudBackupError.WrongPassword);
            }

            // loginId from the start reply tells the server which pending login this finalization
            // completes.
            var completed = await SendAsync(HttpMethod.Post, "/v1/opaque/login/finish", license, null,
                new
                {
                    loginId = started.GetProperty("loginId").GetString(),
                    finalization = Convert.ToBase64String(finish.Finalization),
                },
                ct);

            // The caller takes ownership of ExportKey and must zero it.
            return new LoginResult(completed.GetProperty("session").GetString()!, finish.ExportKey, credentialId);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(password);
        }
    }

    /// <summary>
    /// Used both for first registration (no session, no rewrap) and for a password change, where
    /// the session authorizes it and the callback supplies the rewrapped backup key.
    /// </summary>
    private async Task<OpaqueRegistrationFinish> RegisterAsync(
        string license, string passphrase, string? session, Func<byte[], string?>? rewrap,
        CancellationToken ct)
    {
        var password = CloudBackupCrypto.PasswordBytes(passphrase);
        try
        {
            var start = opaque.RegistrationStart(password);
            var started = await SendAsync(HttpMethod.Post, "/v1/opaque/register/start", license, session,
                new { request = Convert.ToBase64String(start.Request) }, ct);
            var credentialId = started.GetProperty("credentialId").GetString()!;

            // Finishing registration locally yields the upload for the server and a new export
            // key.
            var finish = opaque.RegistrationFinish(
                password, start.State,
                Convert.FromBase64String(started.GetProperty("response").GetString()!),
                Encoding.UTF8.GetBytes(credentialId));

            // The re-wrap rides along the finish: the next login will derive a
            // different export key from whatever password is being set here.
            var rewrapped = rewrap?.Invoke(finish.ExportKey);

            // rewrappedKey is sent as null when there is no callback or the callback has nothing
            // to rewrap.
            await SendAsync(HttpMethod.Post, "/v1/opaque/register/finish", license, session,
                new { upload = Convert.ToBase64String(finish.Upload), rewrappedKey = rewrapped },
                ct);
            // The returned ExportKey is still live; each caller zeroes it.
            return finish;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(password);
        }
    }

    private async Task<Download> DownloadAsync(string license, string session, CancellationToken ct)
    {
        var json = await SendAsync(HttpMethod.Get, "/v1/backup", license, session, null, ct);
        // GetProperty throws if a field is missing, so a malformed reply surfaces as a JSON
        // exception rather than a CloudBackupException.
        return new Download(
            json.GetProperty("backupId").GetString()!,
            json.GetProperty("vault").GetString()!,
            Convert.FromBase64String(json.GetProperty("wrappedKey").GetString()!),
            json.GetProperty("updatedAt").GetDateTimeOffset());
    }

    /// <summary>
    /// Unwraps and then checks the vault against the digest: the wrapped key
    /// and the vault are stored side by side, and swapping one without the
    /// other is exactly the attack this is for.
    /// </summary>
    private static UnwrappedBackupKey Unwrap(byte[] wrapKey, Download download, string credentialId)
    {
        // A null unwrap result, for example when the credential id or backup id does not match,
        // becomes Tampered.
        var unwrapped = CloudBackupCrypto.Unwrap(
            wrapKey, download.WrappedKey, credentialId, download.BackupId)
            ?? throw new CloudBackupException(CloudBackupError.Tampered);

        var hash = CloudBackupCrypto.HashVault(download.Vault);
        // Compares in constant time; digests of different lengths also compare unequal.
        if (!CryptographicOperations.FixedTimeEquals(hash, unwrapped.VaultHash))
        {
            throw new CloudBackupException(CloudBackupError.Tampered);
        }
        return unwrapped;
    }

    // -- Wire -------------------------------------------------------------------

    private async Task<CloudBackupStatus> StatusAsync(string license, CancellationToken ct)
    {
        // Same call as GetStatusAsync but reuses a license the flow already fetched.
        return ReadStatus(await SendAsync(HttpMethod.Get, "/v1/backup/status", license, null, null, ct));
    }

    private static CloudBackupStatus ReadStatus(JsonElement json)
    {
        // updatedAt may be JSON null and backupId may be absent or non-string, both read as null;
        // credentialId reads as null when the JSON value is null.
        return new CloudBackupStatus(
            json.GetProperty("registered").GetBoolean(),
            json.GetProperty("exists").GetBoolean(),
            json.GetProperty("updatedAt").ValueKind == JsonValueKind.Null
                ? null : json.GetProperty("updatedAt").GetDateTimeOffset(),
            json.GetProperty("credentialId").GetString(),
            json.TryGetProperty("backupId", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString() : null);
    }

    private async Task<string> RequireLicenseAsync(CancellationToken ct)
    {
        // A null license stops every flow before any request is sent.
        return await licenses.GetLicenseAsync(ct)
            ?? throw new CloudBackupException(CloudBackupError.LicenseInvalid, "No license");
    }

    /// <summary>
    /// Sends one request and turns any failure into a <see cref="CloudBackupException"/>.
    /// </summary>
    private async Task<JsonElement> SendAsync(
        HttpMethod method, string path, string license, string? session, object? body,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        // The license is sent as a bearer token on every request, including those that also carry
        // a session.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", license);
        if (session is not null)
        {
            request.Headers.Add(SessionHeader, session);
        }
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        // The body is read as text regardless of status, so it can be parsed either as a result or
        // as an error code.
        using var response = await http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (response.IsSuccessStatusCode)
        {
            using var document = JsonDocument.Parse(text);
            // Clone is required because the document is disposed on return and the root element
            // would otherwise point into released memory.
            return document.RootElement.Clone();
        }

        var code = ReadErrorCode(text);
        // The exception message is only the numeric status, for example "409".
        throw new CloudBackupException(MapError(response.StatusCode, code), $"{(int)response.StatusCode}");
    }

    /// <summary>
    /// Returns null for a body that is not JSON or has no "error" property, so MapError falls back
    /// to the HTTP status.
    /// </summary>
    private static string? ReadErrorCode(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static CloudBackupError MapError(HttpStatusCode status, string? code)
    {
        // A known code wins over the status: 400 with "conflict" gives Conflict. Without one, 429
        // gives TooManyAttempts and any other status, such as 500, gives Server.
        return code switch
        {
            "license_invalid" => CloudBackupError.LicenseInvalid,
            "license_expired" => CloudBackupError.LicenseExpired,
            "login_failed" => CloudBackupError.WrongPassword,
            "too_many_attempts" => CloudBackupError.TooManyAttempts,
            "no_backup" => CloudBackupError.NoBackup,
            "not_registered" => CloudBackupError.NotRegistered,
            "conflict" => CloudBackupError.Conflict,
            _ => status == HttpStatusCode.TooManyRequests
                ? CloudBackupError.TooManyAttempts : CloudBackupError.Server,
        };
    }

    /// <summary>
    /// Accepts nulls so callers can pass keys that were never created.
    /// </summary>
    private static void Zero(params byte[]?[] secrets)
    {
        foreach (var secret in secrets)
        {
            if (secret is not null)
            {
                CryptographicOperations.ZeroMemory(secret);
            }
        }
    }

    private sealed record LoginResult(string Session, byte[] ExportKey, string CredentialId);

    /// <summary>
    /// Vault keeps the exact string received, because that string is what gets hashed and compared
    /// against the wrapped digest.
    /// </summary>
    private sealed record Download(string BackupId, string Vault, byte[] WrappedKey, DateTimeOffset UpdatedAt);
}
