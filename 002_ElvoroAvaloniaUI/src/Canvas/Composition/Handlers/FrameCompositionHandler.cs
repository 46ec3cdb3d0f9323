/*
 * Drives a custom composition visual that redraws when a message changes it and, while the
 * subclass reports animation, on every animation frame. A message the subclass accepts invalidates
 * the visual and starts the frame loop. Each frame update then invalidates and re-registers until
 * animation ends, and the _running flag keeps at most one registration pending. Rendering leases
 * the Skia canvas from the drawing context and hands it to the subclass with a clock reading,
 * timing the draw for stats when enabled.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.Rendering.Canvas.Composition.Support;
namespace Elvoro.AvaloniaUI.Canvas.Composition.Handlers;

internal abstract class FrameCompositionHandler : GuardedCompositionHandler
{
    private static readonly ILogger BackendLog = AppLogging.CreateLoggerSafe("Elvoro.Compositor");

    private readonly Func<bool>? _statsEnabled;
    /// <summary>
    /// Static, so the backend is logged on the first render of any instance rather than once per
    /// handler.
    /// </summary>
    private static volatile bool _backendLogged;

    private bool _running;

    protected FrameCompositionHandler(Func<bool>? statsEnabled = null)
    {
        _statsEnabled = statsEnabled;
    }

    private static void LogRenderBackendOnce(ISkiaSharpApiLease skia)
    {
        if (_backendLogged)
            return;
        _backendLogged = true;

        BackendLog.LogInformation("Compositor render backend resolved: {Backend}",
            skia.GrContext != null ? "Gpu" : "Software (no GPU context)");
    }

    protected abstract bool HandleMessage(object message);

    protected abstract void RenderFrame(SKCanvas canvas, long nowTicks);

    protected abstract void RecordStats(long startTicks, double elapsedMs);

    protected sealed override void DoMessage(object message)
    {
        // HandleMessage returning false means nothing visible changed, so no redraw or frame loop
        // starts.
        if (!HandleMessage(message))
            return;

        Invalidate();
        Kick();
    }

    private void Kick()
    {
        if (_running)
            return;

        if (!ShouldAnimate())
            return;

        _running = true;
        RegisterForNextAnimationFrameUpdate();
    }

    protected sealed override void DoAnimationFrameUpdate()
    {
        // Cleared first so that the registration made by this callback is the only one pending.
        _running = false;

        if (!ShouldAnimate())
        {
            // One more invalidation draws the settled final state before the loop stops.
            Invalidate();
            return;
        }

        // A skipped frame keeps the loop alive without invalidating, so nothing is redrawn this
        // time.
        if (ShouldSkipFrame())
        {
            _running = true;
            RegisterForNextAnimationFrameUpdate();
            return;
        }

        Invalidate();
        _running = true;
        RegisterForNextAnimationFrameUpdate();
    }

    protected sealed override void DoRender(ImmediateDrawingContext drawingContext)
    {
        var feature = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>();
        // Without the Skia lease feature, nothing is drawn for this frame.
        if (feature is null)
            return;

        using var skia = feature.Lease();
        var canvas = skia.SkCanvas;
        LogRenderBackendOnce(skia);

        // A null delegate counts as stats disabled, so rendering takes the untimed path.
        if (_statsEnabled?.Invoke() != true)
        {
            RenderFrame(canvas, RenderClock.NowTicks);
            OnStatsHidden();
            return;
        }

        var start = RenderClock.NowTicks;
        RenderFrame(canvas, start);
        var elapsedMs = RenderClock.ToMilliseconds(RenderClock.NowTicks - start);
        RecordStats(start, elapsedMs);
    }

    protected virtual bool ShouldAnimate() => false;

    protected virtual bool ShouldSkipFrame() => false;

    protected virtual void OnStatsHidden()
    {
    }
}
