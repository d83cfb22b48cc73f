/*
 * Drives Cloud Backup end to end against the CloudBackupStub server at three levels: direct
 * CloudBackupService calls, CloudBackupFlow menu choices answered by ScriptedUi, and
 * CloudSyncService merges between two devices. Devices made with the default licence share one
 * server account, so a second device sees what the first uploaded. The sync tests share one Clock
 * and move it forward by hand before changes, so that the later side of a conflict is clear.
 */
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Models;
using Eldalia.Core.Models.Aegis;
using Eldalia.Core.Services;
using Eldalia.Core.Sync;

namespace Eldalia.Tests;

public class CloudBackupServiceTests : CloudTestBase
{
    private const string Password = "a long cloud password";

    /// <summary>
    /// Builds the entries that BackUpAsync takes from a device's pads together with their secrets.
    /// </summary>
    private static List<AegisEntry> EntriesOf(CloudDevice device) =>
        device.Repository.Pads.Select(p => AegisEntryMapper.FromPad(p, device.Repository.GetSecret(p))).ToList();

    [Fact]
    public async Task BackupRestoresOnASecondDevice()
    {
        var first = NewDevice();
        await first.AddPadAsync("ACME", "alice");
        await first.AddPadAsync("Initech", "bob");
        await first.Cloud.BackUpAsync(Password, EntriesOf(first));

        // A new device with the same default licence reaches the same account, so it restores what
        // the first device uploaded.
        var restored = await NewDevice().Cloud.RestoreAsync(Password);

        // The test expects SecretKey to read issuer and account joined by a colon, in the order
        // the pads were added.
        Assert.Equal(["ACME:alice", "Initech:bob"], restored.Entries.Select(e => AegisEntryMapper.ToPad(e).Pad.SecretKey));
        Assert.All(restored.Entries, e => Assert.Equal("JBFHX9CSUMMI2IFV", e.Info.Secret));
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var device = NewDevice();
        // Backing up an empty list is enough to register the account with this password.
        await device.Cloud.BackUpAsync(Password, []);

        var error = await Assert.ThrowsAsync<CloudBackupException>(() => device.Cloud.RestoreAsync("another long password"));
        Assert.Equal(CloudBackupError.WrongPassword, error.Error);
    }

    [Fact]
    public async Task ChangedPasswordRestoresAndTheOldOneFails()
    {
        var device = NewDevice();
        await device.AddPadAsync("ACME");
        await device.Cloud.BackUpAsync(Password, EntriesOf(device));

        await device.Cloud.ChangePasswordAsync(Password, "the new cloud password");

        // The old password must now fail, while the new one must still open the pad uploaded
        // before the change.
        var error = await Assert.ThrowsAsync<CloudBackupException>(() => device.Cloud.RestoreAsync(Password));
        Assert.Equal(CloudBackupError.WrongPassword, error.Error);
        Assert.Single((await device.Cloud.RestoreAsync("the new cloud password")).Entries);
    }

    [Fact]
    public async Task DeleteRemovesTheAccount()
    {
        var device = NewDevice();
        await device.Cloud.BackUpAsync(Password, []);

        // Delete takes the password. The server drops the whole account, so status afterwards
        // reports the licence as unregistered.
        await device.Cloud.DeleteAsync(Password);

        Assert.False((await device.Cloud.GetStatusAsync()).Registered);
    }

    [Fact]
    public async Task RestoreBeforeAnyBackupIsNotRegistered()
    {
        // Nothing was ever backed up for this licence, so restore fails with NotRegistered rather
        // than WrongPassword.
        var error = await Assert.ThrowsAsync<CloudBackupException>(() => NewDevice().Cloud.RestoreAsync(Password));
        Assert.Equal(CloudBackupError.NotRegistered, error.Error);
    }
}

public class CloudBackupFlowTests : CloudTestBase
{
    private static async Task ChooseAsync(CloudDevice device, CloudBackupChoice choice)
    {
        // Messages is cleared so that each assertion sees only what this run of the flow showed.
        device.Ui.Choice = choice;
        device.Ui.Messages.Clear();
        await device.Flow.ShowAsync();
    }

    /// <summary>
    /// Two pads backed up through the menu, which on first use also creates the cloud password.
    /// </summary>
    private async Task<CloudDevice> BackedUpAsync()
    {
        var device = NewDevice();
        await device.AddPadAsync("ACME");
        await device.AddPadAsync("Initech");
        await ChooseAsync(device, CloudBackupChoice.BackUp);
        return device;
    }

    [Fact]
    public async Task FirstBackUpCreatesThePasswordAndTurnsSyncOn()
    {
        var device = await BackedUpAsync();

        // A first backup asks for a password only once, in Create mode.
        Assert.Equal([CloudPasswordMode.Create], device.Ui.Modes);
        Assert.StartsWith("Backed up: 2 pads backed up securely.", Assert.Single(device.Ui.Messages));
        Assert.True(device.Sync.IsEnabled);
        Assert.NotNull(device.Settings.LastBackupId);
    }

    [Fact]
    public async Task RestoreAddsThePadsAndAsksFirstForAnOlderBackup()
    {
        await BackedUpAsync();
        var second = NewDevice();
        // A last-seen backup time an hour in the future makes the server's backup look older than
        // the one this device knew, so the flow must ask before restoring.
        second.Settings.LastBackupUpdatedAt = DateTimeOffset.UtcNow.AddHours(1).ToString("O");

        await ChooseAsync(second, CloudBackupChoice.Restore);

        Assert.Equal(["Older backup"], second.Ui.Confirms);
        // The pads arrive in the order they were backed up.
        Assert.Equal(["ACME", "Initech"], second.Repository.Pads.Select(p => p.Issuer));
        Assert.StartsWith("Restored: 2 pads restored", Assert.Single(second.Ui.Messages));
    }

    [Fact]
    public async Task ChangePasswordTurnsSyncOff()
    {
        var device = await BackedUpAsync();
        // The old password is the one ScriptedUi gave when the backup was made.
        device.Ui.Change = (device.Ui.Password!, "the new cloud password");

        await ChooseAsync(device, CloudBackupChoice.ChangePassword);

        Assert.False(device.Sync.IsEnabled);
        Assert.StartsWith("Password changed", Assert.Single(device.Ui.Messages));
    }

    [Fact]
    public async Task DeleteClearsTheSettings()
    {
        var device = await BackedUpAsync();

        await ChooseAsync(device, CloudBackupChoice.Delete);

        // Delete clears the record of the last backup as well as turning sync off.
        Assert.Equal((false, null, null), (device.Sync.IsEnabled, device.Settings.LastBackupId, device.Settings.LastBackupUpdatedAt));
        Assert.False((await device.Cloud.GetStatusAsync()).Registered);
    }

    [Fact]
    public async Task SyncNowShowsTheOutcome()
    {
        var device = await BackedUpAsync();

        await ChooseAsync(device, CloudBackupChoice.SyncNow);

        // The sync outcome is shown as a single message titled Sync.
        Assert.Equal(["Sync: Synced"], device.Ui.Messages);
    }

    [Fact]
    public async Task TurnSyncOnSyncsAtOnce()
    {
        var device = NewDevice();
        await device.AddPadAsync("ACME");
        // The account is registered with an empty backup, so the ACME pad can reach the server
        // only through the sync that TurnSyncOn starts, which the restore below confirms.
        await device.Cloud.BackUpAsync(device.Ui.Password!, []);

        await ChooseAsync(device, CloudBackupChoice.TurnSyncOn);

        Assert.Equal(SyncState.Synced, device.Sync.Status.State);
        // A successful TurnSyncOn shows no message.
        Assert.Empty(device.Ui.Messages);
        Assert.Single((await device.Cloud.RestoreAsync(device.Ui.Password!)).Entries);
    }

    [Fact]
    public async Task TurnSyncOffStopsSync()
    {
        var device = await BackedUpAsync();

        await ChooseAsync(device, CloudBackupChoice.TurnSyncOff);

        // Turning sync off also drops the stored sync password blob.
        Assert.Equal((false, null), (device.Sync.IsEnabled, device.Settings.SyncPasswordBlob));
    }

    [Fact]
    public async Task WithoutALicenceTheFlowOffersSignIn()
    {
        // With no licence token, the flow has to offer sign-in before it can show the menu.
        var device = NewDevice(licence: null);
        device.Ui.SignInChoice = SignInPromptChoice.SignIn;

        await ChooseAsync(device, CloudBackupChoice.None);

        // Exactly one prompt and one sign-in, after which the menu is shown once with the token
        // Licence set.
        Assert.Equal((1, 1, 1), (device.Ui.SignInPrompts, device.Licence.SignIns, device.Ui.Menus));
    }
}

public class CloudSyncTests : CloudTestBase
{
    private const string Password = "a long cloud password";
    /// <summary>
    /// One timeline for every device in a test, which the test moves forward by hand so that edit
    /// times can be compared.
    /// </summary>
    private readonly Clock _clock = new();

    // A device whose sync is on, after its pads went up (the first one registers the account).
    private async Task<CloudDevice> JoinAsync(params string[] issuers)
    {
        var device = NewDevice(clock: _clock);
        await device.Device.Lock.EnsureUnlockedAsync();
        foreach (var issuer in issuers)
            await device.AddPadAsync(issuer);
        // Only the first device in a test finds the licence unregistered and creates the account
        // with an empty backup. Later devices just enable sync with the same password.
        if (!(await device.Cloud.GetStatusAsync()).Registered)
            await device.Cloud.BackUpAsync(Password, []);
        await device.Sync.EnableAsync(Password);
        return device;
    }

    private async Task EditAsync(CloudDevice device, Action<OtpPad> edit)
    {
        // Each edit first moves the shared clock one second forward, so of two edits the later
        // call always carries the later time.
        _clock.Now += TimeSpan.FromSeconds(1);
        // Always edits the first pad in the device's list.
        var pad = device.Repository.Pads[0];
        edit(pad);
        await device.Repository.SaveAsync(pad);
    }

    private static async Task SyncAsync(params CloudDevice[] devices)
    {
        // Each sync must end Synced. Passing a device twice, as in a, b, a, lets the first device
        // pull back what the second merged.
        foreach (var device in devices)
            Assert.Equal(SyncState.Synced, (await device.Sync.SyncAsync()).State);
    }

    private static IEnumerable<string> Issuers(CloudDevice device) => device.Repository.Pads.Select(p => p.Issuer);

    private static Task SyncedAsync(CloudSyncService sync)
    {
        // Continuations run asynchronously so that the awaiting test doesn't resume inside the
        // StatusChanged call.
        var synced = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        sync.StatusChanged += status => { if (status.State == SyncState.Synced) synced.TrySetResult(); };
        // Must be called before the change that triggers sync, or the Synced status could be
        // missed. It fails after 30 seconds.
        return synced.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task AnAddOnOneAndADeleteOnTheOtherArrive()
    {
        var a = await JoinAsync("X");
        var b = await JoinAsync();
        // The add and the delete both come after the devices joined.
        _clock.Now += TimeSpan.FromSeconds(1);
        await a.AddPadAsync("Y");
        await b.Repository.RemoveAsync(b.Repository.Pads.Single(p => p.Issuer == "X"));

        await SyncAsync(a, b, a);

        // X was deleted on b and Y was added on a, so after a, b, a both devices hold only Y.
        Assert.Equal(["Y"], Issuers(a));
        Assert.Equal(["Y"], Issuers(b));
    }

    [Fact]
    public async Task AnEditOnBothKeepsTheLaterOne()
    {
        var a = await JoinAsync("X");
        var b = await JoinAsync();
        await EditAsync(a, pad => pad.AccountNameDisplay = "from a");
        await EditAsync(b, pad => pad.AccountNameDisplay = "from b");

        await SyncAsync(a, b, a);

        // b's edit comes one second after a's, so b's value wins on both devices.
        Assert.Equal("from b", a.Repository.Pads.Single().AccountNameDisplay);
        Assert.Equal("from b", b.Repository.Pads.Single().AccountNameDisplay);
    }

    [Fact]
    public async Task AnHotpCounterKeepsTheHigherOne()
    {
        var a = await JoinAsync();
        await a.AddPadAsync("H", type: OtpType.Hotp);
        await SyncAsync(a);
        var b = await JoinAsync();
        // a raises the counter at one second and b changes only the note at two. The note takes
        // b's later value, but the counter keeps the higher 5 instead of b's older one.
        await EditAsync(a, pad => pad.Counter = 5);
        await EditAsync(b, pad => pad.Note = "later");

        await SyncAsync(a, b, a);

        Assert.Equal((5L, "later"), (a.Repository.Pads.Single().Counter, a.Repository.Pads.Single().Note));
        Assert.Equal((5L, "later"), (b.Repository.Pads.Single().Counter, b.Repository.Pads.Single().Note));
    }

    [Fact]
    public async Task TheOrderComesFromTheLaterSide()
    {
        var a = await JoinAsync("X", "Y", "Z");
        var b = await JoinAsync();
        _clock.Now += TimeSpan.FromSeconds(1);
        // a moves X from 0 to 2, giving Y, Z, X. A second later b moves Z from 2 to 0, giving Z,
        // X, Y. b's order is later, so it ends up on both devices.
        await a.Repository.MoveAsync(0, 2);
        _clock.Now += TimeSpan.FromSeconds(1);
        await b.Repository.MoveAsync(2, 0);

        await SyncAsync(a, b, a);

        Assert.Equal(["Z", "X", "Y"], Issuers(a));
        Assert.Equal(["Z", "X", "Y"], Issuers(b));
    }

    [Fact]
    public async Task EditsDuringASyncStayDirty()
    {
        var a = await JoinAsync("X");
        await EditAsync(a, pad => pad.Note = "before");
        // The hook fires on the first request of the sync, clears itself, and edits the note
        // before that request leaves, so the edit lands while the sync is in progress.
        a.Hook.Before = async _ =>
        {
            a.Hook.Before = null;
            await EditAsync(a, pad => pad.Note = "during");
        };

        await SyncAsync(a);

        // The sync still ends Synced, but the edit made during it leaves SyncDirty set for the
        // next round.
        Assert.True(a.Settings.SyncDirty);
        Assert.Equal("during", a.Repository.Pads.Single().Note);
    }

    [Fact]
    public async Task AWrongStoredPasswordTurnsSyncOff()
    {
        var a = await JoinAsync("X");
        // The password changes only on the server, and the one a stored for sync stays the old
        // one.
        await a.Cloud.ChangePasswordAsync(Password, "the new cloud password");
        await EditAsync(a, pad => pad.Note = "changed");

        var status = await a.Sync.SyncAsync();

        // Syncing with the stored password fails, so sync turns itself off and clears both the
        // flag and the stored blob.
        Assert.Equal(SyncState.Off, status.State);
        Assert.Equal((false, null), (a.Settings.SyncEnabled, a.Settings.SyncPasswordBlob));
    }

    [Fact]
    public async Task AConflictingUploadIsMergedAgainAndRetried()
    {
        var a = await JoinAsync("X");
        var b = await JoinAsync();
        await a.AddPadAsync("Y");
        await b.AddPadAsync("Z");
        // Just before a's PUT, b syncs and uploads Z first, so a's upload expects a backup id that
        // is no longer current and gets a 409. a has to merge Z and retry.
        a.Hook.Before = async request =>
        {
            if (request.Method != HttpMethod.Put) return;
            a.Hook.Before = null;
            await SyncAsync(b);
        };

        await SyncAsync(a, b);

        // Order() sorts the issuers, so only which pads arrived is checked, not their list order.
        Assert.Equal(["X", "Y", "Z"], Issuers(a).Order());
        Assert.Equal(["X", "Y", "Z"], Issuers(b).Order());
    }

    [Fact]
    public async Task EditsSyncOnceTheySettleAndOnUnlock()
    {
        var a = await JoinAsync("X");
        var b = await JoinAsync();

        // Subscribed before the add so that the automatic upload is not missed. No SyncAsync call
        // is made in this test.
        var uploaded = SyncedAsync(a.Sync);
        await a.AddPadAsync("Y");
        await uploaded;
        // Locking and then unlocking b should start a sync on unlock that pulls Y.
        b.Device.Lock.Lock();
        var downloaded = SyncedAsync(b.Sync);
        await b.Device.Lock.EnsureUnlockedAsync();
        await downloaded;

        Assert.Equal(["X", "Y"], Issuers(b));
    }
}
