using System.Windows.Threading;

namespace FensaTia.Infrastructure;

/// <summary>
/// Runs an action once input has been quiet for a while. The timer is a DispatcherTimer, so the
/// action always runs on the UI thread that created the debouncer.
/// </summary>
internal sealed class Debouncer
{
    private readonly DispatcherTimer _timer;
    private readonly Action _action;

    public Debouncer(int milliseconds, Action action)
    {
        _action = action;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            _action();
        };
    }

    /// <summary>Restarts the wait; the action runs once no Kick came for the whole interval.</summary>
    public void Kick()
    {
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>Drops a pending wait and runs the action now.</summary>
    public void Flush()
    {
        _timer.Stop();
        _action();
    }
}
