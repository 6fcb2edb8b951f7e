using System.Windows.Threading;
using ClickForge.Core;

namespace ClickForge.Services;

/// <summary>
/// Watches a state on a DispatcherTimer and shows a toast when it changes; the state found at start shows none.
/// </summary>
public abstract class StateNotifier
{
    private readonly DispatcherTimer _timer;
    private bool? _lastState;

    protected StateNotifier(TimeSpan interval)
    {
        _timer = new DispatcherTimer { Interval = interval };
        _timer.Tick += (_, _) => Poll();
    }

    public void Start()
    {
        if (_timer.IsEnabled) return;
        _lastState = null;
        Poll();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>The current state, or null where it can't be read (no device).</summary>
    protected abstract bool? ReadState();

    /// <summary>The toast for a change to this state, or null for none.</summary>
    protected abstract string? MessageFor(bool state);

    private void Poll()
    {
        bool? state;
        try
        {
            state = ReadState();
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"{GetType().Name}: {ex.Message}");
            state = null;
        }
        if (state is not bool now) return;

        if (_lastState is bool last && last != now && MessageFor(now) is string message)
            NotificationService.Show(message);
        _lastState = now;
    }
}
