using Microsoft.UI.Dispatching;
using Eldalia.Core.Services;

namespace Eldalia.WinUI.Services;

/// <summary>
/// <see cref="ILockTimer"/> built on a <see cref="DispatcherQueueTimer"/>, so the callback lands back on the UI thread.
/// </summary>
public sealed class DispatcherLockTimer : ILockTimer
{
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private DispatcherQueueTimer? _timer;
    private Action? _callback;

    /// <summary>
    /// Schedules <paramref name="callback"/> to run after <paramref name="delay"/>, replacing any pending one.
    /// </summary>
    public void Start(TimeSpan delay, Action callback)
    {
        _callback = callback;
        _timer ??= CreateTimer();
        _timer.Interval = delay;
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// Cancels any pending schedule.
    /// </summary>
    public void Stop() => _timer?.Stop();

    private DispatcherQueueTimer CreateTimer()
    {
        DispatcherQueueTimer timer = _dispatcher.CreateTimer();
        timer.IsRepeating = false;
        timer.Tick += (_, _) => _callback?.Invoke();
        return timer;
    }
}
