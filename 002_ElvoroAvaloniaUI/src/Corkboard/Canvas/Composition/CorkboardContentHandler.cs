using SkiaSharp;
using Elvoro.AvaloniaUI.Canvas.Composition.Handlers;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Composition;

/// <summary>
/// Composition-pipeline stage for the Corkboard content layer. Hands incoming
/// messages to a <see cref="SnippetFrameModel"/> and renders that model once per frame.
/// </summary>
internal sealed class CorkboardContentHandler : FrameCompositionHandler
{
    // Frame state lives in the model; this class only wires it into the handler.
    private readonly SnippetFrameModel _model = new();

    /// <summary>
    /// Whether stats are recorded is read through this delegate, so toggling PipelineStats.Enabled
    /// takes effect without recreating the handler.
    /// </summary>
    public CorkboardContentHandler() : base(() => PipelineStats.Enabled) { }

    protected override bool HandleMessage(object message) => _model.Handle(message);
    /// <summary>
    /// Animation is checked against the render clock's current ticks, not the frame's timestamp.
    /// </summary>
    protected override bool ShouldAnimate() => _model.ShouldAnimate(RenderClock.NowTicks);
    protected override void RenderFrame(SKCanvas canvas, long nowTicks) => _model.Render(canvas, nowTicks);
    /// <summary>
    /// The zero fills a count slot this layer has nothing for.
    /// </summary>
    protected override void RecordStats(long startTicks, double elapsedMs)
        => PipelineStats.Corkboard.RecordRender(elapsedMs, _model.SnippetCount, 0, _model.EffectChannelCount);

    protected override void DisposeCore() => _model.Dispose();
}
