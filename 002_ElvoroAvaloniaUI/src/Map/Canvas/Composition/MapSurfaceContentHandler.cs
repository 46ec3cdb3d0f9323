using SkiaSharp;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Map;
using Elvoro.AvaloniaUI.Canvas.Composition.Handlers;
using Elvoro.AvaloniaUI.Map.Canvas.Layers;
using Elvoro.Rendering.Canvas.Composition.FrameModels;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Map.Canvas.Composition;

/// <summary>
/// Map <b>Surface</b>'s platform <see cref="FrameCompositionHandler"/>. It connects the platform-neutral rendering core
/// (<see cref="MapFrameModel"/>) to the composition driver. Messages, animation decisions, rendering and disposal are
/// handed to the core.
/// </summary>
internal sealed class MapSurfaceContentHandler : FrameCompositionHandler
{
	// The stats publisher, held for the instrumented render below.
	private Action<double, int>? recordStats;
	/// <summary>
	/// The handler owns this model for its whole lifetime; DisposeCore disposes it, so it must not
	/// be shared with or handed to another owner.
	/// </summary>
	private readonly MapFrameModel _model;

	/// <summary>
	/// Both arguments may be null. statsEnabled goes to the base class, and a null recordStats
	/// makes RecordStats do nothing.
	/// </summary>
	public MapSurfaceContentHandler(Func<bool>? statsEnabled = null, Action<double, int>? recordStats = null) : base(statsEnabled)
	{
		// Stored before the model is built so the stats hook is in place for the first
		// instrumented render.
		this.recordStats = recordStats;
		_model = new MapFrameModel();
	}

	// The core handles the message and reports whether it consumed it.
	protected override bool HandleMessage(object message) => _model.Handle(message);

	// The core decides whether to keep animating, on the driver's frame clock.
	protected override bool ShouldAnimate() => _model.ShouldAnimate(RenderClock.NowTicks);

	// The core renders the frame onto the target canvas.
	protected override void RenderFrame(SKCanvas canvas, long nowTicks)
		=> _model.Render(canvas, nowTicks);

	// The marker count is the core's emitted marker total.
	protected override void RecordStats(long startTicks, double elapsedMs)
		=> recordStats?.Invoke(elapsedMs, _model.MarkerCount);

	// Frees the core's resources.
	protected override void DisposeCore()
		=> _model.Dispose();
}
