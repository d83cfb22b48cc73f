/*
 * Builds the harness for the Cloud Backup tests. Each test gets a fresh server from StubServers on
 * a loopback port picked by the OS, and devices that wire a real CloudBackupService,
 * CloudSyncService and CloudBackupFlow to it. Licence hands out a token, Settings holds persisted
 * values in memory, ScriptedUi answers every prompt from its fields and records what it was shown,
 * and Hook lets a test run code just before a request leaves. Devices made with NewDevice are
 * disposed before the server when the test ends.
 */
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Licensing;
using Eldalia.Core.Models;
using Eldalia.Core.Services;
using Eldalia.Core.Sync;
using Eldalia.Opaque;
using Eldalia.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Eldalia.Tests;

/// <summary>Starts the Cloud Backup stand-in on a free loopback port for each test.</summary>
public abstract class CloudTestBase : IAsyncLifetime
{
    private WebApplication? _server;
    private protected readonly List<IDisposable> Owned = [];
    protected Uri Server = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, so tests don't collide. The actual address is
        // read from Urls only after StartAsync.
        _server = StubServers.Create(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        Server = new Uri(_server.Urls.First());
    }

    public async Task DisposeAsync()
    {
        // Devices are disposed first, while the server they talk to is still running.
        Owned.ForEach(o => o.Dispose());
        await _server!.DisposeAsync();
    }

    /// <summary>
    /// The licence defaults to "licence-1", so devices made with the default share one server
    /// account, because accounts there are keyed by the Bearer token. Passing null gives a device
    /// with no licence.
    /// </summary>
    private protected CloudDevice NewDevice(string? licence = "licence-1", Clock? clock = null)
    {
        var device = new CloudDevice(Server, new Licence { Token = licence }, clock);
        Owned.Add(device);
        return device;
    }
}

/// <summary>The tests' own licence provider; the licence check itself stays in the server.</summary>
sealed class Licence : ILicenseProvider, ILicenseSignIn
{
    public string? Token;
    public int SignIns;

    public ValueTask<string?> GetLicenseAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(Token);

    /// <summary>
    /// Counts the call and switches to a fixed token, so a flow that asks for sign-in can then go
    /// on with a licence.
    /// </summary>
    public Task SignInAsync(CancellationToken cancellationToken = default)
    {
        SignIns++;
        Token = "licence-signed-in";
        return Task.CompletedTask;
    }

    public Task SignOutAsync() => throw new NotSupportedException();
}

sealed class Settings : ICloudBackupSettings
{
    public string? LastBackupId { get; set; }
    public string? LastBackupUpdatedAt { get; set; }
    public bool SyncEnabled { get; set; }
    public string? SyncPasswordBlob { get; set; }
    public bool SyncDirty { get; set; }
}

/// <summary>Runs a hook before the requests it is told of, then sends them on.</summary>
sealed class Hook() : DelegatingHandler(new HttpClientHandler())
{
    /// <summary>
    /// Tests usually clear this inside the hook itself so that it fires once. Whatever it awaits
    /// finishes before the request is sent.
    /// </summary>
    public Func<HttpRequestMessage, Task>? Before;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Before is read once into a local, so a hook that sets Before to null while it runs still
        // finishes.
        if (Before is { } before) await before(request);
        return await base.SendAsync(request, cancellationToken);
    }
}

/// <summary>The Cloud Backup screens, answered from a script and recorded.</summary>
sealed class ScriptedUi : ICloudBackupUi
{
    public CloudBackupChoice Choice;
    /// <summary>
    /// Every password prompt, whatever its mode, gets this same answer, and Modes records the modes
    /// in the order they were asked.
    /// </summary>
    public string? Password = "a long cloud password";
    public (string OldPassword, string NewPassword)? Change;
    public SignInPromptChoice SignInChoice = SignInPromptChoice.NotNow;
    public readonly List<CloudPasswordMode> Modes = [];
    public readonly List<string> Confirms = [];
    public readonly List<string> Messages = [];
    public int SignInPrompts, Menus, NoSubscriptionPrompts, SignupPagesOpened;

    public Task<CloudBackupChoice> ShowMenuAsync(CloudBackupStatus status, SyncStatus sync)
    {
        Menus++;
        return Task.FromResult(Choice);
    }

    public Task<string?> AskPasswordAsync(CloudPasswordMode mode, string primaryText)
    {
        Modes.Add(mode);
        return Task.FromResult(Password);
    }

    public Task<(string OldPassword, string NewPassword)?> AskChangePasswordAsync() => Task.FromResult(Change);

    public Task<bool> ConfirmAsync(string title, string message, string primaryText)
    {
        // Every confirmation is accepted, and only its title is kept.
        Confirms.Add(title);
        return Task.FromResult(true);
    }

    public Task ShowMessageAsync(string title, string message)
    {
        Messages.Add($"{title}: {message}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the work directly with no busy screen, so its result and any exception go straight to
    /// the caller.
    /// </summary>
    public Task<T> RunBusyAsync<T>(string title, string busyText, Func<Task<T>> work) => work();

    public Task RunProgressAsync(string title, string verb, int total, Func<IProgress<int>, Task> work) =>
        work(new Progress<int>());

    public Task<SignInPromptChoice> PromptSignInAsync(bool expired)
    {
        SignInPrompts++;
        return Task.FromResult(SignInChoice);
    }

    public Task<bool> PromptNoSubscriptionAsync()
    {
        NoSubscriptionPrompts++;
        // Always agrees when asked about a missing subscription.
        return Task.FromResult(true);
    }

    /// <summary>
    /// The cancel callback is dropped and the returned source is never cancelled, so a sign-in wait
    /// is never abandoned from here.
    /// </summary>
    public IDisposable ShowSignInWaiting(Action cancel) => new CancellationTokenSource();

    public Task OpenSignupAsync()
    {
        SignupPagesOpened++;
        return Task.CompletedTask;
    }
}

/// <summary>A device with Cloud Backup, joined as the apps' ServiceRegistration joins it.</summary>
sealed class CloudDevice : IDisposable
{
    public readonly Device Device;
    public readonly Licence Licence;
    public readonly Hook Hook = new();
    public readonly Settings Settings = new();
    public readonly ScriptedUi Ui = new();
    public readonly CloudBackupService Cloud;
    public readonly CloudSyncService Sync;
    public readonly CloudBackupFlow Flow;

    public CloudDevice(Uri server, Licence licence, Clock? clock)
    {
        // The HttpClient sends every request through Hook, so a test can step in before any server
        // call. Sync is built on Cloud and added to the device's handlers, and Flow is built last
        // over everything above.
        Device = new Device(clock);
        Licence = licence;
        Cloud = new CloudBackupService(new HttpClient(Hook) { BaseAddress = server },
            new NativeOpaqueClient(), new AegisVaultService(), licence);
        Sync = new CloudSyncService(Cloud, Device.Repository, Device.Session, Settings, Device.Clock);
        Device.Handlers.Add(Sync);
        Flow = new CloudBackupFlow(Cloud, Device.Repository, Device.Lock, Ui, Settings, licence, Sync);
    }

    public IPadRepository Repository => Device.Repository;

    /// <summary>Unlocks the vault and adds a pad, as the Add from setup key job does.</summary>
    public async Task AddPadAsync(string issuer, string account = "me", OtpType type = OtpType.Totp)
    {
        // Unlocks first because adding goes to the vault. Every pad gets the same secret, so tests
        // tell pads apart by issuer and account.
        await Device.Lock.EnsureUnlockedAsync();
        await Repository.AddAsync(new OtpPad { Type = type, Issuer = issuer, AccountName = account }, "JBSWY3DPEHPK3PXP");
    }

    public void Dispose()
    {
        // Sync is disposed before the Device it was added to.
        Sync.Dispose();
        Device.Dispose();
    }
}
