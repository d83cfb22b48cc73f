using System.Security.Cryptography;
using Eldalia.Core.Services;

namespace Eldalia.Tests;

/// <summary>A temporary app data folder.</summary>
sealed class TempFolder : IAppDataFolder, IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("eldalia-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>The platform's key store: the same key at every request, or the status it is told.</summary>
sealed class KeyProvider : IVaultKeyProvider
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    public VaultKeyStatus Status = VaultKeyStatus.Success;
    public TaskCompletionSource? Gate;
    public int Requests;

    public async Task<VaultKeyResult> RequestKeyAsync()
    {
        Requests++;
        // The platforms answer asynchronously (Task.Run, Windows Hello).
        await (Gate?.Task ?? Task.Delay(1));
        return new(Status, Status == VaultKeyStatus.Success ? _key.ToArray() : null);
    }
}

sealed class Prompts : IVaultPrompts
{
    public int Unsupported, Failed;
    public Task ShowUnsupportedAsync() { Unsupported++; return Task.CompletedTask; }
    public Task ShowFailedAsync() { Failed++; return Task.CompletedTask; }
}

sealed class ManualTimer : ILockTimer
{
    public TimeSpan? Delay;
    public Action? Callback;
    public void Start(TimeSpan delay, Action callback) { Delay = delay; Callback = callback; }
    public void Stop() { Delay = null; Callback = null; }
}

/// <summary>A clock the tests move by hand.</summary>
sealed class Clock : TimeProvider
{
    public DateTimeOffset Now = DateTimeOffset.UtcNow;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>One device's vault, joined as the apps' ServiceRegistration joins it.</summary>
sealed class Device : IDisposable
{
    public readonly TempFolder Folder = new();
    public readonly UnlockSession Session;
    public readonly Clock Clock;
    public readonly KeyProvider Keys = new();
    public readonly Prompts Prompts = new();
    public readonly ManualTimer Timer = new();
    public readonly List<IUnlockHandler> Handlers = [];
    public readonly EncryptedFileSecretStore Store;
    public readonly PadRepository Repository;
    private VaultLockService? _lock;

    public Device(Clock? clock = null)
    {
        Clock = clock ?? new Clock();
        Session = new UnlockSession(Clock);
        Store = new EncryptedFileSecretStore(Session, Folder);
        Repository = new PadRepository(Store, Folder, Clock);
    }

    // Built at first use, with the handlers added by then.
    public VaultLockService Lock => _lock ??= new VaultLockService(Session, Keys, Prompts, Timer, Handlers);

    public void Dispose() => Folder.Dispose();
}
