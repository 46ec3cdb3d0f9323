using System;
using System.Collections.Generic;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Effects;
using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.Effects;

/// <summary>
/// Renders a <see cref="IAmbientEnvironment"/>'s ambient effect into its registered content
/// placements. It pushes the environment's effect, intensity and appearance to every
/// placement and decides, through <see cref="AmbientActivationPolicy"/>, which placements
/// are live. A <see cref="IAmbientPlacement.IgnoreGlobalSuspend"/> placement
/// keeps running through a suspension.
/// </summary>
public sealed class AmbientRenderer
{
    /// <summary>
    /// Cached copies of the environment's values, refreshed only by EnsureSubscribed and
    /// OnEnvironmentChanged; registration reads these rather than the environment.
    /// </summary>
    private AmbientEffectType _effect;
    private float _intensity;
    private bool _isDark;
    private bool _subscribed;
    /// <summary>
    /// Last liveness pushed to each placement, so Reevaluate calls Activate or Deactivate only on a
    /// change.
    /// </summary>
    private readonly Dictionary<IAmbientPlacement, bool> _active = new();

    // The platform-wide ambient field session: shared field placements render
    // off this one session.
    internal AmbientEffectSession SharedFieldSession { get; }
        = new AmbientEffectSession(RenderClock.NowTicks);
    private readonly List<IAmbientPlacement> _placements = new();
    private readonly IAmbientEnvironment _environment;
    /// <summary>
    /// Count of outstanding suspension tokens; zero means no modal suspension is in effect.
    /// </summary>
    private int _suspendDepth;

    public AmbientRenderer(IAmbientEnvironment environment)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        EnsureSubscribed();
    }

    internal void Register(IAmbientPlacement placement)
    {
        EnsureSubscribed();
        // Registering the same placement twice keeps one entry and does not reset its recorded
        // liveness.
        if (!_placements.Contains(placement))
        {
            _placements.Add(placement);
            // Starts as inactive so the first Reevaluate that marks it live calls Activate.
            _active[placement] = false;
        }
        // Values are pushed before Reevaluate so a placement is configured before it may be
        // activated.
        placement.SetEffect(placement.EffectOverride ?? _effect);
        placement.SetIntensity(_intensity);
        placement.SetDark(_isDark);
        Reevaluate();
    }

    /// <summary>
    /// Re-applies the single effect this placement renders (its override, else the system
    /// effect) after a per-placement override changed.
    /// </summary>
    internal void RefreshEffect(IAmbientPlacement placement)
    {
        placement.SetEffect(placement.EffectOverride ?? _effect);
        Reevaluate();
    }

    internal bool IsActive(IAmbientPlacement placement)
        => _active.TryGetValue(placement, out var active) && active;

    internal void Unregister(IAmbientPlacement placement)
    {
        _placements.Remove(placement);
        // Deactivate is not called here; the removed placement keeps whatever state it last had.
        _active.Remove(placement);
        // Removing a placement is a structural change: the remaining placements' liveness
        // is decided anew.
        Reevaluate();
    }

    /// <summary>Re-evaluates every placement's liveness — visibility or structure changed.</summary>
    public void NotifyChanged() => Reevaluate();

    /// <summary>
    /// Pushes a whole-app suspension (modal): placements not registered with
    /// <see cref="IAmbientPlacement.IgnoreGlobalSuspend"/> freeze, but continue exactly where
    /// they were when the suspension is popped. Reference counted; dispose exactly once.
    /// </summary>
    public IDisposable PushSuspension()
    {
        _suspendDepth++;
        Reevaluate();
        return new SuspensionToken(this);
    }

    private void PopSuspension()
    {
        // Guarded so popping more often than pushing cannot drive the depth below zero.
        if (_suspendDepth > 0)
            _suspendDepth--;
        Reevaluate();
    }

    private void EnsureSubscribed()
    {
        // The constructor has already subscribed, so Register's call returns here and never adds a
        // second handler.
        if (_subscribed)
            return;
        _subscribed = true;
        _effect = _environment.Effect;
        _intensity = _environment.Intensity;
        _isDark = _environment.IsDark;
        _environment.Changed += OnEnvironmentChanged;
    }

    private void OnEnvironmentChanged()
    {
        _effect = _environment.Effect;
        _intensity = _environment.Intensity;
        _isDark = _environment.IsDark;
        // Every placement gets the new values even if inactive, so it is current when it next
        // activates.
        foreach (var placement in _placements)
        {
            placement.SetEffect(placement.EffectOverride ?? _effect);
            placement.SetIntensity(_intensity);
            placement.SetDark(_isDark);
        }
        Reevaluate();
    }

    // AmbientActivationPolicy decides, per placement and over one snapshot, whether the
    // single global animation clock drives it; only placements whose state changed are
    // activated or deactivated.
    private void Reevaluate()
    {
        var count = _placements.Count;
        // With no placements there is nothing to compute.
        if (count == 0)
            return;

        var snapshots = new PlacementSnapshot[count];
        for (var i = 0; i < count; i++)
        {
            var p = _placements[i];
            snapshots[i] = new PlacementSnapshot(
                p.Layer, p.Visible, p.HasEffect, p.IgnoreGlobalSuspend, p.WindowKey,
                p.SharedFieldViewport);
        }
        // The result is indexed like snapshots, which share the order of _placements.
        var active = AmbientActivationPolicy.Compute(snapshots, _suspendDepth);

        for (var i = 0; i < count; i++)
        {
            var placement = _placements[i];
            // A placement missing from _active counts as changed and is always told its state.
            if (!_active.TryGetValue(placement, out var was) || was != active[i])
            {
                _active[placement] = active[i];
                if (active[i])
                    placement.Activate();
                else
                    placement.Deactivate();
            }
        }
    }

    private sealed class SuspensionToken : IDisposable
    {
        private readonly AmbientRenderer _owner;
        private bool _released;
        public SuspensionToken(AmbientRenderer owner) => _owner = owner;
        public void Dispose()
        {
            // Makes Dispose idempotent so one token can decrement the depth at most once.
            if (_released)
                return;
            _released = true;
            _owner.PopSuspension();
        }
    }
}
