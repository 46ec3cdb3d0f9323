using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Canvas.Composition.Handlers;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Effects;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Foreground chart content above the ambient backdrop. The backdrop fill and ambient
/// layers render first, unconditionally; the chart body is recorded into a chart-local
/// SKPicture once per dirty transition and otherwise drawn from that cache.
/// </summary>
internal sealed class ChartContentHandler : FrameCompositionHandler
	{
	private readonly ChartFrameModelBase _model;
	private readonly AmbientFrameModel _ambient;
	private SKPicture? _chartPicture;
	private SKColor _background = new(21, 17, 16);
	private double _width;
	private double _height;
	private bool _chartDirty = true;
	private bool _chartWasAnimating;

	public ChartContentHandler(
		ChartFrameModelBase model,
		AmbientEffectSession? ambientSession = null)
		: base(() => PipelineStats.Enabled)
		{
		_model = model;
		_ambient = ambientSession is null
			? new AmbientFrameModel(EffectLayer.Backdrop, RenderClock.NowTicks)
			: new AmbientFrameModel(EffectLayer.Backdrop, ambientSession);
		}
	
	protected override bool HandleMessage(object message)
		{
		if (message is ChartSurfaceMsg surface)
			{
			// The surface color only affects the Clear call, which runs every frame, so the cached
			// chart picture is not marked dirty.
			_background = new SKColor(
				surface.Background.R, surface.Background.G,
				surface.Background.B, surface.Background.A);
			return true;
			}
		
		bool ambientChanged = _ambient.Handle(message);
		
		// Ambient-only messages never invalidate the chart body.
		bool chartChanged = !IsAmbientOnly(message) && _model.Handle(message);
		
		if (message is ResizeMsg size)
			{
			_width = size.Width;
			_height = size.Height;
			}
		
		if (chartChanged)
			{
			_chartDirty = true;
			}
		
		// The non-short-circuit | makes sure both results count, though both handlers have already
		// run.
		return ambientChanged | chartChanged;
		}
	
	protected override bool ShouldAnimate()
		{
		return _ambient.ShouldAnimate
		       || _model.ShouldAnimate(RenderClock.NowTicks);
		}
	
	protected override void RenderFrame(SKCanvas canvas, long nowTicks)
		{
		RenderCombinedFrame(canvas, nowTicks);
		}
	
	/// <summary>
	/// Clears to the surface background, renders the ambient backdrop, then draws the
	/// chart body, re-recording it when needed.
	/// </summary>
	internal void RenderCombinedFrame(SKCanvas canvas, long nowTicks)
		{
		canvas.Clear(_background);
		
		// Backdrop fill and ambient layers render unconditionally every frame.
		_ambient.Render(canvas, nowTicks);
		
		// Chart body: re-record once per dirty transition; animating charts re-record every
		// frame, otherwise draw the cached picture verbatim.
		bool animatingChart = _model.ShouldAnimate(nowTicks);
		
		// One more recording after an animation ends captures the settled final state; otherwise
		// the last mid-animation picture would stay cached.
		if (_chartDirty || animatingChart || _chartWasAnimating)
			{
			RecordChart();
			}

		_chartWasAnimating = animatingChart;
		
		if (_chartPicture is not null)
			{
			canvas.DrawPicture(_chartPicture);
			}
		}
	
	internal bool HandleForTest(object message)
		{
		return HandleMessage(message);
		}

	private void RecordChart()
		{
		_chartPicture?.Dispose();
		_chartPicture = null;
		
		// With no positive size the picture stays null, and _chartDirty stays set, so the chart
		// records once a resize arrives.
		if (_width <= 0 || _height <= 0)
			{
			return;
			}
		
		using var recorder = new SKPictureRecorder();
		var recording = recorder.BeginRecording(new SKRect(0, 0, (float)_width, (float)_height));
		
		// The model draws into the recording canvas, not the live one, so the result can be
		// replayed on frames where nothing changed.
		_model.Render(recording);
		
		_chartPicture = recorder.EndRecording();
		_chartDirty = false;
		}

	private static bool IsAmbientOnly(object message)
		{
		return message is AmbientEffectMsg or AmbientIntensityMsg or AmbientDarkMsg
			or AmbientCursorMsg or AmbientInteractionMsg or AmbientAnchorMsg
			or AmbientSuspendMsg or AmbientResumeMsg;
		}
	
	protected override void RecordStats(long startTicks, double elapsedMs)
		{
		PipelineStats.Chart.RecordRender(elapsedMs, _model.ItemCount, 0, _model.EffectChannelCount);
		}
	
	protected override void DisposeCore()
		{
		_chartPicture?.Dispose();
		_ambient.Dispose();
		_model.Dispose();
		}
	}
