/*
 * Delays an action until a quiet interval passes on the UI dispatcher. Each Poke restarts the
 * countdown, and a tick stops the timer before running the action once.
 */
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Shared;

public sealed class DispatcherDebouncer : IDisposable
{
    private readonly Action _onElapsed;
    private readonly DispatcherTimer _timer;

    public DispatcherDebouncer(TimeSpan interval, Action onElapsed)
    {
        _onElapsed = onElapsed;
        _timer = new DispatcherTimer { Interval = interval };
        _timer.Tick += OnTick;
    }

    public void Poke()
    {
        // Stopping before starting resets the countdown, so rapid pokes push the action further
        // out.
        _timer.Stop();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    private void OnTick(object? sender, EventArgs e)
    {
        _timer.Stop();
        _onElapsed();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
