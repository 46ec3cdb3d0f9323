/*
 * Runs a repeating tick through an attached scheduler while a predicate says recipes are active at
 * the current clock. The scheduler returns whether it accepted the callback, and that result
 * becomes Running. A refused schedule therefore leaves the pulse idle until the next Kick.
 */
using System;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

internal sealed class RecipePulse
{
    private readonly Func<long, bool> _isActive;
    private readonly Action _onTick;
    private Func<Action, bool>? _schedule;
    private bool _running;

    public RecipePulse(Func<long, bool> isActive, Action onTick)
    {
        _isActive = isActive ?? throw new ArgumentNullException(nameof(isActive));
        _onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
    }

    public bool Running => _running;

    public void AttachScheduler(Func<Action, bool> schedule) => _schedule = schedule;
    public void DetachScheduler() => _schedule = null;

    public void Kick()
    {
        if (_running || _schedule is null)
            return;
        if (!_isActive(RenderClock.NowTicks))
            return;

        _running = _schedule(Tick);
    }

    private void Tick()
    {
        _running = false;
        _onTick();
        // Checking _running after _onTick skips a second schedule when the tick callback itself
        // called Kick.
        if (_running || _schedule is null || !_isActive(RenderClock.NowTicks))
            return;

        _running = _schedule(Tick);
    }
}
