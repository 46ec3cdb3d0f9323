/*
 * Adapts a WorkspaceFrameModel to the frame-driven handler. Messages update the model, the model
 * decides whether animation continues and draws each frame, and the handler disposes it. Stats
 * reports pass the render time plus the model's item, recipe and effect channel counts, a shape
 * matching PaneStats.RecordRender.
 */
using System;
using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.FrameModels;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Handlers;

internal sealed class WorkspaceContentHandler : FrameCompositionHandler
{
    private readonly WorkspaceFrameModel _model;
    private readonly Action<double, int, int, int>? _recordStats;

    public WorkspaceContentHandler(
        Func<bool>? statsEnabled = null,
        Action<double, int, int, int>? recordStats = null) : base(statsEnabled)
    {
        _recordStats = recordStats;
        _model = new WorkspaceFrameModel();
    }

    protected override bool HandleMessage(object message) => _model.Handle(message);

    /// <summary>
    /// Reads the clock here because neither Kick nor the frame update passes a time.
    /// </summary>
    protected override bool ShouldAnimate() => _model.ShouldAnimate(RenderClock.NowTicks);

    protected override void RenderFrame(SKCanvas canvas, long nowTicks) => _model.Render(canvas, nowTicks);

    protected override void RecordStats(long startTicks, double elapsedMs)
    {
        _recordStats?.Invoke(elapsedMs, _model.ItemCount, _model.RecipeCount, _model.EffectChannelCount);
    }

    protected override void DisposeCore()
    {
        _model.Dispose();
    }
}
