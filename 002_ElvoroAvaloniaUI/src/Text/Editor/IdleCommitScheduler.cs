using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Text.Editor;

/// <summary>An idle-commit timer: <see cref="Poke"/> on each keystroke; <em>commit</em>
/// fires only after the debounce has elapsed with no further poke. Lives in the adapter (not
/// <c>Elvoro.VisualCore.Text</c>) because it uses <see cref="DispatcherTimer"/>, which
/// is UI machinery the app-agnostic core must not depend on.</summary>
internal sealed class IdleCommitScheduler : IDisposable
{
    private readonly Action _commit;
    private readonly DispatcherTimer _timer;
    public IdleCommitScheduler(Action commit, TimeSpan debounce)
    {
        _commit   = commit;
        _timer    = new DispatcherTimer { Interval = debounce };
        // Tick runs on the dispatcher thread, so the commit runs on the UI thread.
        _timer.Tick += OnTick;
    }
    public void Poke()   { _timer.Stop(); _timer.Start(); }   // restart the debounce window
    public void Cancel() => _timer.Stop();                    // stop without committing
    private void OnTick(object? sender, EventArgs e)
    {
        _timer.Stop();                                         // one-shot, whatever the caller did
        // The timer is stopped before the commit runs, so a Poke made from inside the commit
        // starts a fresh window instead of being cancelled.
        _commit();
    }
    /// <summary>
    /// Dispose stops without committing, so any edit still waiting on the debounce is dropped
    /// rather than committed.
    /// </summary>
    public void Dispose() { _timer.Stop(); _timer.Tick -= OnTick; }
}
