using Eldalia.Core.Models;

namespace Eldalia.Core.Services;

public sealed class VaultLockService : IVaultLockService
{
    private readonly UnlockSession _session;
    private readonly IVaultKeyProvider _keys;
    private readonly IVaultPrompts _prompts;
    private readonly ILockTimer _timer;
    private readonly IReadOnlyList<IUnlockHandler> _handlers;
    private Task<bool>? _pending;
    // Whether the apps were told of an unlock: the session may drop its key on its own at expiry.
    private bool _unlocked;

    public VaultLockService(UnlockSession session, IVaultKeyProvider keys,
        IVaultPrompts prompts, ILockTimer timer, IEnumerable<IUnlockHandler> handlers)
    {
        _session = session;
        _keys = keys;
        _prompts = prompts;
        _timer = timer;
        _handlers = handlers.ToArray();
    }

    public bool IsLocked => !_session.IsUnlocked;

    public event Action? StateChanged;

    // Concurrent callers share one prompt so a second prompt never appears
    // while the first is still pending. Completing the task clears the gate:
    // a retry after a failed or unsupported attempt starts fresh.
    public Task<bool> EnsureUnlockedAsync()
    {
        if (!IsLocked)
        {
            return Task.FromResult(true);
        }
        return _pending ??= UnlockAsync();
    }

    public void Lock()
    {
        _timer.Stop();
        var wasUnlocked = _unlocked;
        _unlocked = false;
        _session.Lock();
        if (wasUnlocked)
        {
            StateChanged?.Invoke();
        }
    }

    private async Task<bool> UnlockAsync()
    {
        try
        {
            var result = await _keys.RequestKeyAsync();
            switch (result.Status)
            {
                case VaultKeyStatus.Success:
                    _session.Unlock(result.Key!);
                    foreach (var handler in _handlers)
                    {
                        await handler.OnUnlockedAsync();
                    }
                    _timer.Start(_session.Timeout, Lock);
                    _unlocked = true;
                    StateChanged?.Invoke();
                    return true;

                case VaultKeyStatus.Unsupported:
                    await _prompts.ShowUnsupportedAsync();
                    return false;

                case VaultKeyStatus.Failed:
                    await _prompts.ShowFailedAsync();
                    return false;

                default:
                    return false;
            }
        }
        finally
        {
            _pending = null;
        }
    }
}
