/*
 * Turns repository edits into debounced cloud syncs and reports where sync stands. Each change,
 * unless sync is off or _applying is set, marks the settings dirty and restarts a one-shot timer.
 * When the timer fires, SyncAsync runs, posted through the SynchronizationContext captured at
 * construction when there is one. EnableAsync, Disable and HandleFailure change the persisted
 * settings and publish every status through SetStatus. The cloud password is stored only as a
 * base64 blob encrypted under the session's vault key, so it can be read back only while the vault
 * is unlocked.
 */
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Services;

namespace Eldalia.Core.Sync;

/// <summary>
/// Where sync stands right now.
/// </summary>
/// <param name="Text">
/// One line of text for the settings screen — "Sync is on", "Sync paused —
/// sign in to Cloud Backup", and so forth.
/// </param>
public sealed record SyncStatus(
    SyncState State,
    DateTimeOffset? LastSynced,
    string Text);

/// <summary>
/// Keeps the vault and the cloud backup in step: schedules a sync once edits have
/// settled, keeps the cloud password wrapped under the vault key, and reports where
/// sync stands.
/// </summary>
public sealed partial class CloudSyncService : IUnlockHandler, IDisposable
{
    /// <summary>
    /// Quiet time after the last edit before anything leaves the device.
    /// </summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(5);

    private const string PasswordEntryName = "cloud-sync-password";

    private readonly ICloudBackupService _cloud;
    private readonly IPadRepository _repository;
    private readonly UnlockSession _session;
    private readonly ICloudBackupSettings _settings;
    private readonly TimeProvider _time;

    // The debounce timer fires on a thread-pool thread; the sync it starts goes
    // through the captured SynchronizationContext instead, when there is one.
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Captured by a field initializer, so this is the context of the thread that constructs the
    /// service; if that thread has none, the timer callback calls SyncAsync directly on the timer's
    /// thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly Timer _debounce;
    private int _changes;
    private volatile bool _applying;
    private SyncStatus _status;

    public CloudSyncService(
        ICloudBackupService cloud,
        IPadRepository repository,
        UnlockSession session,
        ICloudBackupSettings settings,
        TimeProvider? time = null)
    {
        _cloud = cloud;
        _repository = repository;
        _session = session;
        _settings = settings;
        _time = time ?? TimeProvider.System;

        // Created disarmed, with an infinite due time and period; only ScheduleSync arms it, and
        // the period stays infinite, so each arming fires once.
        _debounce = new Timer(state =>
        {
            if (_context is not null)
            {
                _context.Post(posted => _ = SyncAsync(), null);
                return;
            }
            _ = SyncAsync();
        }, null, Timeout.Infinite, Timeout.Infinite);

        _status = settings.SyncEnabled
            ? new SyncStatus(SyncState.Idle, null, "Sync is on")
            : new SyncStatus(SyncState.Off, null, "Sync is off");
        repository.Changed += OnRepositoryChanged;
    }

    public bool IsEnabled => _settings.SyncEnabled;
    public SyncStatus Status => _status;

    public event Action<SyncStatus>? StatusChanged;

    /// <summary>
    /// Turn sync on with the cloud <paramref name="password"/>, which is kept wrapped
    /// under the vault key from here on.
    /// </summary>
    public async Task EnableAsync(string password, bool syncNow = true)
    {
        // Runs first and throws while the vault is locked, so a failed enable leaves every setting
        // as it was.
        StorePassword(password);
        _settings.SyncEnabled = true;

        // With syncNow false the dirty flag is cleared, and nothing is sent until the next edit or
        // unlock.
        _settings.SyncDirty = syncNow;
        SetStatus(SyncState.Idle, null, "Sync is on");
        if (syncNow) await SyncAsync();
    }

    public void Disable()
    {
        // Disarms any pending debounce fire; a sync that has already started is not stopped here.
        _debounce.Change(Timeout.Infinite, Timeout.Infinite);
        _settings.SyncEnabled = false;
        _settings.SyncPasswordBlob = null; // the password goes the moment sync does
        _settings.SyncDirty = false;
        SetStatus(SyncState.Off, null, "Sync is off");
    }

    /// <inheritdoc />
    Task IUnlockHandler.OnUnlockedAsync()
    {
        // Started without awaiting, so unlock completes at once and a sync failure is not raised
        // to the unlock caller.
        if (_settings.SyncEnabled) _ = SyncAsync();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _repository.Changed -= OnRepositoryChanged;
        _debounce.Dispose();
        _gate.Dispose();
    }

    private void OnRepositoryChanged(object? sender, EventArgs e)
    {
        // While _applying is set, or sync is off, a change neither marks the settings dirty nor
        // restarts the timer.
        if (_applying || !_settings.SyncEnabled) return;

        Interlocked.Increment(ref _changes);
        _settings.SyncDirty = true;
        // Each call moves the fire time to five seconds after the latest edit: edits at 0 s, 2 s
        // and 4 s give one sync at about 9 s.
        ScheduleSync();
    }

    /// <summary>
    /// Starts — or restarts — the clock. Every edit pushes the timer back; one sync
    /// happens once typing finishes, not one per keystroke or per import row.
    /// </summary>
    private void ScheduleSync() => _debounce.Change(Debounce, Timeout.InfiniteTimeSpan);

    private void HandleFailure(CloudBackupException exception)
    {
        switch (exception.Error)
        {
            // A rejected password is dropped and sync is switched off, keeping LastSynced, so the
            // user must enable sync again with the new password.
            case CloudBackupError.WrongPassword:
                _settings.SyncPasswordBlob = null;
                _settings.SyncEnabled = false;
                SetStatus(SyncState.Off, _status.LastSynced, "Cloud password changed — turn sync back on");
                break;

            // Licence and registration errors only pause: the stored password and SyncEnabled
            // stay, so a later sync can go ahead without the password being entered again.
            case CloudBackupError.LicenseInvalid:
            case CloudBackupError.LicenseExpired:
                Pause("Sync paused — sign in to Cloud Backup");
                break;

            case CloudBackupError.NotRegistered:
                Pause("Sync paused — no cloud backup yet");
                break;

            // Any other error reports Offline and leaves the settings, including SyncDirty,
            // untouched.
            default:
                SetStatus(SyncState.Offline, _status.LastSynced, "Sync failed — will retry");
                break;
        }
    }

    private void Pause(string text) => SetStatus(SyncState.Paused, _status.LastSynced, text);

    private void SetStatus(SyncState state, DateTimeOffset? lastSynced, string text)
    {
        _status = new SyncStatus(state, lastSynced, text);
        StatusChanged?.Invoke(_status);
    }

    /// <summary>
    /// Wrapped under the vault key — the only form in which this password is kept.
    /// </summary>
    private void StorePassword(string password)
    {
        byte[] vaultKey = _session.Key ?? throw new InvalidOperationException("The vault is locked.");
        _settings.SyncPasswordBlob = Convert.ToBase64String(
            SecretCrypto.Encrypt(vaultKey, PasswordEntryName, password));
    }

    private string? ReadPassword()
    {
        byte[]? vaultKey = _session.Key;
        string? blob = _settings.SyncPasswordBlob;
        // Returns null when the vault is locked or no blob is stored; otherwise it returns what
        // TryDecrypt yields for the decoded blob.
        if (vaultKey is null || string.IsNullOrEmpty(blob)) return null;
        return SecretCrypto.TryDecrypt(vaultKey, PasswordEntryName, Convert.FromBase64String(blob));
    }
}
