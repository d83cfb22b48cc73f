using Microsoft.UI.Dispatching;

namespace Eldalia.WinUI.Services;

/// <summary>
/// Once-per-second tick pinned to the UI dispatcher, so pad countdown arcs
/// and badges refresh on the UI thread without manual marshalling.
/// </summary>
public sealed class OtpTickService
{
    private DispatcherQueueTimer? _timer;

    public event Action? Tick;

    public void Start()
    {
        if (_timer is not null)
            return;

        var dispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException(
                "OtpTickService must be started on a thread with a DispatcherQueue.");

        _timer = dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Tick?.Invoke();
        _timer.Start();
    }
}
