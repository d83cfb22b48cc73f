namespace Eldalia.Core.Services;

/// <summary>
/// Countdown that calls a function when it expires and can be stopped.
/// </summary>
public interface ILockTimer
{
    void Start(TimeSpan delay, Action callback);

    void Stop();
}
