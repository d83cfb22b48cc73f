/*
 * Tests pad storage and the vault lock on a Device built over a temporary folder. Each repository
 * test unlocks first, because the encrypted store needs the session's key to save or read secrets.
 * ReloadAsync then reads everything back through a new repository and store on the same session
 * and folder, so a passing check shows the data reached disk. The lock tests drive the lock
 * service through the device's key provider, prompts, manual timer and hand-moved clock, and count
 * handler runs and StateChanged events.
 */
using Eldalia.Core.Models;
using Eldalia.Core.Services;

namespace Eldalia.Tests;

public class PadRepositoryTests : IDisposable
{
    private readonly Device _device = new();

    public void Dispose() => _device.Dispose();

    private async Task<PadRepository> ReloadAsync()
    {
        // Only the folder and session are shared with the device, so nothing can come from the
        // first repository's memory.
        var repository = new PadRepository(new EncryptedFileSecretStore(_device.Session, _device.Folder), _device.Folder);
        await repository.LoadAsync();
        return repository;
    }

    private async Task<OtpPad> AddAsync(string issuer, string account, OtpType type = OtpType.Totp)
    {
        var pad = new OtpPad { Type = type, Issuer = issuer, AccountName = account };
        await _device.Repository.AddAsync(pad, "JBFHX9CSUMMI2IFV");
        return pad;
    }

    [Fact]
    public async Task AddedPadReloadsFromDiskWithItsEditsAndSecret()
    {
        await _device.Lock.EnsureUnlockedAsync();
        var pad = await AddAsync("ACME", "fay", OtpType.Hotp);
        // The counter goes from 0 to 1 and the display name and note are set. A single SaveAsync
        // must store all three, as the reloaded values show.
        pad.Counter++;
        pad.AccountNameDisplay = "Fay";
        pad.Note = "work";
        await _device.Repository.SaveAsync(pad);

        var reloaded = Assert.Single((await ReloadAsync()).Pads);
        Assert.Equal(("ACME", "fay", "Fay", "work", 1L), (reloaded.Issuer, reloaded.AccountName, reloaded.AccountNameDisplay, reloaded.Note, reloaded.Counter));
        Assert.Equal("JBFHX9CSUMMI2IFV", _device.Repository.GetSecret(reloaded));
    }

    [Fact]
    public async Task DeletedPadLosesItsSecretAndLeavesATombstoneUntilItIsAddedAgain()
    {
        await _device.Lock.EnsureUnlockedAsync();
        var pad = await AddAsync("ACME", "gus");
        await _device.Repository.RemoveAsync(pad);

        // Removing the pad also deletes its secret. The snapshot keeps a deleted entry under the
        // "issuer:account" key, and adding the same pair again clears it.
        Assert.Empty(_device.Store.ListKeys());
        var reloaded = await ReloadAsync();
        Assert.Empty(reloaded.Pads);
        Assert.True(reloaded.CreateSyncSnapshot().Deleted.ContainsKey("ACME:gus"));

        await AddAsync("ACME", "gus");
        Assert.Empty((await ReloadAsync()).CreateSyncSnapshot().Deleted);
    }

    [Fact]
    public async Task MovedPadKeepsItsPlace()
    {
        await _device.Lock.EnsureUnlockedAsync();
        await AddAsync("A", "1");
        await AddAsync("B", "2");
        await AddAsync("C", "3");
        // Moving index 0 to 2 takes A out of [A, B, C] to leave [B, C], then puts it last, which
        // gives [B, C, A].
        await _device.Repository.MoveAsync(0, 2);

        Assert.Equal(["B", "C", "A"], (await ReloadAsync()).Pads.Select(p => p.Issuer));
    }

    [Fact]
    public async Task IssuerDisplayNameIsKeptAndBlankClearsIt()
    {
        await _device.Lock.EnsureUnlockedAsync();
        await AddAsync("ACME", "hal");
        await _device.Repository.SetIssuerDisplayNameAsync("ACME", "Acme Corp");
        Assert.Equal("Acme Corp", (await ReloadAsync()).GetIssuerDisplayName("ACME"));

        // A name that is only whitespace clears the stored display name, so the lookup falls back
        // to the issuer itself.
        await _device.Repository.SetIssuerDisplayNameAsync("ACME", " ");
        Assert.Equal("ACME", (await ReloadAsync()).GetIssuerDisplayName("ACME"));
    }

    [Fact]
    public async Task OrphanedSecretsAreSwept()
    {
        await _device.Lock.EnsureUnlockedAsync();
        await AddAsync("ACME", "ivy");
        // This saves a secret with no matching pad, and pruning must leave only the secret whose
        // pad exists.
        _device.Store.Save("Gone:old", "JBFHX9CSUMMI2IFV");

        await _device.Repository.PruneOrphanedSecretsAsync();

        Assert.Equal(["ACME:ivy"], _device.Store.ListKeys());
    }

    [Fact]
    public async Task LegacySecretsMoveIntoTheEncryptedStore()
    {
        await _device.Lock.EnsureUnlockedAsync();
        using var folder = new TempFolder();
        // The old store lives in its own temporary folder but uses the same session, so the
        // migrator can read it and the test can check that it was emptied.
        var legacy = new EncryptedFileSecretStore(_device.Session, folder);
        legacy.Save("ACME:lou", "JBFHX9CSUMMI2IFV");

        Eldalia.WinUI.Services.LegacyVaultMigrator.Migrate(legacy, _device.Store);

        Assert.Empty(legacy.ListKeys());
        Assert.Equal("JBFHX9CSUMMI2IFV", _device.Store.TryGet("ACME:lou"));
    }

    [Fact]
    public async Task LockedSessionHidesSecretsAndRefusesNewOnes()
    {
        await _device.Lock.EnsureUnlockedAsync();
        var pad = await AddAsync("ACME", "jon");
        // Once locked, the repository answers null for secrets it still holds and throws on
        // AddAsync.
        _device.Lock.Lock();

        Assert.Null(_device.Repository.GetSecret(pad));
        await Assert.ThrowsAsync<InvalidOperationException>(() => AddAsync("ACME", "kim"));
    }
}

public class VaultLockServiceTests : IDisposable
{
    private readonly Device _device = new();
    private readonly Handler _handler = new();
    private int _stateChanges;

    /// <summary>
    /// The handler must be added before the first read of _device.Lock, because the lock service
    /// takes the handler list when it is built.
    /// </summary>
    public VaultLockServiceTests()
    {
        _device.Handlers.Add(_handler);
        _device.Lock.StateChanged += () => _stateChanges++;
    }

    public void Dispose() => _device.Dispose();

    private sealed class Handler : IUnlockHandler
    {
        public int Runs;
        public Task OnUnlockedAsync() { Runs++; return Task.CompletedTask; }
    }

    [Fact]
    public async Task UnlockRunsHandlersStartsTheTimerAndTellsOfTheChange()
    {
        Assert.True(await _device.Lock.EnsureUnlockedAsync());

        Assert.False(_device.Lock.IsLocked);
        Assert.Equal(1, _handler.Runs);
        // A successful unlock arms the timer for five minutes, and StateChanged fires once.
        Assert.Equal(TimeSpan.FromMinutes(5), _device.Timer.Delay);
        Assert.Equal(1, _stateChanges);
    }

    /// <summary>
    /// Unsupported shows only the unsupported prompt, Failed shows only the failure prompt, and
    /// Cancelled shows neither. A later request that succeeds still unlocks, so a refusal leaves
    /// nothing stuck.
    /// </summary>
    [Theory]
    [InlineData(VaultKeyStatus.Unsupported, 1, 0)]
    [InlineData(VaultKeyStatus.Failed, 0, 1)]
    [InlineData(VaultKeyStatus.Cancelled, 0, 0)]
    public async Task RefusedKeyLeavesTheVaultLocked(VaultKeyStatus status, int unsupported, int failed)
    {
        _device.Keys.Status = status;

        Assert.False(await _device.Lock.EnsureUnlockedAsync());

        Assert.True(_device.Lock.IsLocked);
        Assert.Equal((unsupported, failed), (_device.Prompts.Unsupported, _device.Prompts.Failed));
        _device.Keys.Status = VaultKeyStatus.Success;
        Assert.True(await _device.Lock.EnsureUnlockedAsync());
    }

    [Fact]
    public async Task ConcurrentCallersShareOneKeyRequest()
    {
        // The gate holds the key request open, so the second call starts while the first is still
        // waiting. It must share that pending request instead of asking for a key again.
        _device.Keys.Gate = new();
        var first = _device.Lock.EnsureUnlockedAsync();
        var second = _device.Lock.EnsureUnlockedAsync();
        _device.Keys.Gate.SetResult();

        Assert.All(await Task.WhenAll(first, second), Assert.True);
        Assert.Equal(1, _device.Keys.Requests);
    }

    [Fact]
    public async Task TimerLocksAfterTheSessionExpiredAndTellsOfTheChange()
    {
        await _device.Lock.EnsureUnlockedAsync();
        // Moving the clock by the timer's delay makes the session drop its key by itself. The
        // timer callback then marks the service locked, which is the second state change after the
        // unlock.
        _device.Clock.Now += _device.Timer.Delay!.Value;
        Assert.Null(_device.Session.Key);
        _device.Timer.Callback!();

        Assert.True(_device.Lock.IsLocked);
        Assert.Equal(2, _stateChanges);
        // Locking again while already locked raises no further StateChanged.
        _device.Lock.Lock();
        Assert.Equal(2, _stateChanges);
    }
}
