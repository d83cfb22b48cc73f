/*
 * Schedules an NSTimer on the current run loop and drops any earlier one, so at most one lock
 * callback is pending.
 */
using Foundation;
using Eldalia.Core.Services;

namespace Eldalia.Mac.Platform;

public sealed class MacLockTimer : ILockTimer
{
    private NSTimer? _timer;

    public void Start(TimeSpan delay, Action callback)
    {
        // Restarting invalidates the previous timer first.
        Stop();
        _timer = NSTimer.CreateScheduledTimer(delay, _ => callback());
    }

    public void Stop()
    {
        _timer?.Invalidate();
        _timer = null;
    }
}
