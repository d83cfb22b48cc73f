/*
 * Holds one key for a fixed window from Unlock; expiry is checked only when IsUnlocked or Key is
 * read.
 */
using System.Security.Cryptography;

namespace Eldalia.Core.Services;

/// <summary>
/// The in-memory secret-encryption key for the current unlock window. Dropped when the
/// window expires or the app locks.
/// </summary>
public sealed class UnlockSession
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    private readonly TimeProvider _time;
    private byte[]? _key;
    private DateTimeOffset _expiresAt;

    public UnlockSession(TimeProvider? time = null, TimeSpan? timeout = null)
    {
        _time = time ?? TimeProvider.System;
        Timeout = timeout ?? DefaultTimeout;
    }

    public TimeSpan Timeout { get; }

    public DateTimeOffset ExpiresAt => _expiresAt;

    public bool IsUnlocked
    {
        get
        {
            if (_key is null) return false;
            // Reading IsUnlocked after the deadline zeroes and drops the key, so Key then returns
            // null.
            if (_time.GetUtcNow() >= _expiresAt)
            {
                Lock();
                return false;
            }

            return true;
        }
    }

    public byte[]? Key => IsUnlocked ? _key : null;

    public void Unlock(byte[] key)
    {
        // Any previous key is zeroed first. The array passed in is held as-is, and Lock later
        // zeroes that same array.
        Lock();
        _key = key;
        _expiresAt = _time.GetUtcNow() + Timeout;
    }

    public void Lock()
    {
        if (_key is not null)
        {
            CryptographicOperations.ZeroMemory(_key);
            _key = null;
        }
    }
}
