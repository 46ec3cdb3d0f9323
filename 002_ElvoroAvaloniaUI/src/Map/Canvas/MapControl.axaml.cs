using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Elvoro.AppDomain.Map;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Map.Canvas.Composition;
using Elvoro.AvaloniaUI.Map.Canvas.Layers;
using Elvoro.AvaloniaUI.Map.ViewModels;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Support;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Map;

namespace Elvoro.AvaloniaUI.Map.Canvas;

// The Map canvas view; the XAML holds the legend and the elsewhere tray.
public partial class MapControl : InteractiveCanvasControl<MapViewModel, CanvasLayer>, IMapCanvas
{
	private readonly AmbientEffectOverlay           _ambientLayer;
	private readonly CompositorContentVisual        _contentVisual;
	private readonly GridShaderVisual               _gridCanvas;
	private readonly MapSurfaceLayer                _surface;
	private readonly ICanvasViewCommands            _viewCommands;

	private Avalonia.Controls.Canvas         _rootCanvas;
	private DispatcherTimer? _followTweenTimer;

	public MapControl() : base(usesInfiniteCanvas: true)
	{
		_ambientLayer = CreateBackgroundEffectLayer();
		_contentVisual = new CompositorContentVisual(
			() => new MapSurfaceContentHandler(
				() => PipelineStats.Enabled,
				(elapsedMs, markerCount) => PipelineStats.Map.RecordRender(elapsedMs, markerCount,
					0, 0)));
		_gridCanvas = new GridShaderVisual();
		// The surface hit-tests markers itself; empty canvas still pans.
		_surface = new MapSurfaceLayer { IsHitTestVisible = true, Focusable = true };
		InitializeComponent();
		BuildLayers();
		HookPointerRouting();
		_viewCommands = new CanvasViewCommands { Fit = FitToMapImage, Reset = () => Camera?.ResetViewCommand.Execute(null) };
		CameraOverlay.ViewCommands = _viewCommands;
	}

	protected override CanvasLayer ContentLayer => _surface;
	protected override ICanvasViewCommands? ViewCommands => _viewCommands;
	protected override IReadOnlyList<Control> SizedLayers => [_gridCanvas, _ambientLayer, _contentVisual, _surface];

	// Count of PushView invocations — lets a test prove the VM's reselection fires one rebuild (no
	// redundant second pass).
	internal int ViewPushCount { get; private set; }

	public void BeginPlace(TagId locationTagId) => _surface.BeginPlace(locationTagId);

	public void FitToImage() => FitToMapImage();

	/// <summary>
	///     One-way snapshot through the existing MapSurfaceLayer.
	/// </summary>
	public void PushView()
	{
		var vm = PaneViewModel;
		if (vm is null) return;
		ViewPushCount++;
		// Any drag or half-drawn polygon is dropped first, because the state pushed below can
		// replace the map or step it was made against.
		_surface.CancelActiveInteraction();
		_surface.CancelPolygonDraw();
		_surface.Map = vm.Map;
		_surface.Definitions = vm.Definitions;
		_surface.ContainmentTrailLookup = vm.ContainmentTrailText;
		_surface.ActiveMapId = vm.ActiveMap?.Id ?? MapImageId.None;
		_surface.Timeline = vm.Timeline;
		_surface.Sequence = vm.Sequence;
		_surface.CurrentStep = vm.CurrentStep;
		_surface.AllowedSubjectTypeIds = vm.AllowedSubjectTypeIds;
		_surface.TrackedTagId = vm.TrackedTag?.Id;
		_surface.Route = vm.CurrentRoute;
		_surface.ExitOutcomeIds = vm.ExitOutcomeIds;
		// RecomputeTrail reads the state set above, so it runs after it.
		_surface.RecomputeTrail();
		_surface.InvalidateVisual();
		_surface.RefreshCompositor();
	}

	/// <summary>Center the camera on the tracked tag's position (Play Follow mode).</summary>
	public void FollowTrackedTag()
	{
		if (PaneViewModel?.TrackedTag is not { } tag || Camera is null) return;
		if (_surface.PositionOfSubject(tag.Id) is not { } pos) return;
		Camera.FollowWorldPoint(pos.X, pos.Y);
	}

	/// <summary>
	///     Start the animated travel between two sequence steps (play / scrub). It ticks on the UI dispatcher so the
	///     camera eases along with the tracked tag.
	/// </summary>
	public void StartTween(int fromStep, int toStep, double durationMilliseconds)
	{
		_surface.StartTween(fromStep, toStep, durationMilliseconds);
		StartFollowTweenTicking();
	}

	/// <summary>
	///     Stop the tween (pause / seek / step by hand / followed-tag change) and cancel any in-flight camera ease.
	/// </summary>
	public void ClearTween()
	{
		_surface.ClearTween();
		StopFollowTweenTicking();
	}

	private void StartFollowTweenTicking()
	{
		StopFollowTweenTicking();
		if (PaneViewModel?.TrackedTag is null || Camera is null) return;
		// The timer is created once and reused; StopFollowTweenTicking above always unhooks the
		// handler first, so Tick never carries two subscriptions and the camera is never advanced
		// twice per tick.
		_followTweenTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
		_followTweenTimer.Tick += OnFollowTweenTick;
		_followTweenTimer.Start();
	}

	/// <summary>
	///     Each UI tick: compute the tracked tag's position along the tween and advance the camera toward it;
	///     stops once the tween is complete.
	/// </summary>
	private void OnFollowTweenTick(object? s, System.EventArgs e)
	{
		// Losing the camera or the tracked tween subject ends ticking, so the timer never runs
		// without something to follow.
		if (Camera is null || _surface.TrackedTweenSubject is not { } tween) { StopFollowTweenTicking(); return; }
		var durationTicks = _surface.TweenDurationTicks;
		// A zero or negative duration counts as finished, so the camera jumps to the end point and
		// ticking stops on this same tick instead of dividing by zero.
		var progress = durationTicks <= 0 ? 1d
			: System.Math.Clamp((RenderClock.NowTicks - _surface.TweenStartTicks) / (double)durationTicks, 0d, 1d);
		var liveTweenPosition = LiveTweenPosition(tween, progress);
		var liveX = liveTweenPosition.X;
		var liveY = liveTweenPosition.Y;
		// The 16 passed here matches the timer interval, so the camera ease steps by the same time
		// slice each tick.
		Camera.AdvanceFollow(liveX, liveY, 16d);

		if (progress >= 1d) StopFollowTweenTicking();
	}

	/// <summary>
	/// With only one end known the subject sits at that end; with both it is a linear blend, so
	/// from (100, 50) to (300, 150) at progress 0.25 gives (150, 75).
	/// </summary>
	private static (double X, double Y) LiveTweenPosition(MapTweenSubjectSpec tween, double progress) =>
		!tween.HasFrom ? (tween.To.WorldX, tween.To.WorldY)
		: !tween.HasTo ? (tween.From.WorldX, tween.From.WorldY)
		: (tween.From.WorldX + ((tween.To.WorldX - tween.From.WorldX) * progress),
			tween.From.WorldY + ((tween.To.WorldY - tween.From.WorldY) * progress));

	private void StopFollowTweenTicking()
	{
		if (_followTweenTimer is null) return;
		_followTweenTimer.Stop();
		_followTweenTimer.Tick -= OnFollowTweenTick;
	}

	public async Task PickAndAddMapImageAsync()
	{
		var topLevel = TopLevel.GetTopLevel(this);
		if (topLevel is null || PaneViewModel is null) return;
		// Capture the dispatch-time VM — a map image lands on its own map, so a slow picker
		// + import for the OLD project would otherwise add it to the NEW project's map after a switch.
		var dispatchPane = PaneViewModel;
		var picked = await AssetImportService.ImportFromFileAsync(topLevel, dispatchPane.ProjectRoot,
			Elvoro.AppDomain.GlobalSupport.Structures.AssetKind.Image, null, true,
			"Add map image", [PickerFileTypes.Images], dispatchPane.StatusNotifications);
		if (picked is null) return;
		// A different pane after the await means the project changed while the picker was open;
		// the image is never added to the new pane's map.
		if (PaneViewModel != dispatchPane)
		{
			// Switched mid-import: retire the orphaned provisional so a project switch cannot strand it.
			new Elvoro.Persistence.Assets.AssetIntakeStore().TryRetire(picked.Id, picked.LocalPath);
			return;
		}
		dispatchPane.AddMapImage(picked, picked.DisplayLabel);
	}

	public async Task AddMapImageFromAssetsAsync()
	{
		if (PaneViewModel is null) return;
		var dispatchPane = PaneViewModel;
		var asset = await Dialogs.AssetPickerDialog.ShowAsync(TopLevel.GetTopLevel(this),
			dispatchPane.AvailableAssets);
		// The same pane check applies here, but picking an existing asset creates no provisional
		// import, so nothing needs retiring.
		if (asset is not null && PaneViewModel == dispatchPane)
			dispatchPane.AddMapImage(asset, System.IO.Path.GetFileNameWithoutExtension(asset.LocalPath));
	}

	public async Task PickAndChangeMapImageAsync()
	{
		var topLevel = TopLevel.GetTopLevel(this);
		if (topLevel is null || PaneViewModel?.ActiveMap is null) return;
		var dispatchPane = PaneViewModel;
		var picked = await AssetImportService.ImportFromFileAsync(topLevel, dispatchPane.ProjectRoot,
			Elvoro.AppDomain.GlobalSupport.Structures.AssetKind.Image, null, true,
			"Change map image", [PickerFileTypes.Images], dispatchPane.StatusNotifications);
		if (picked is null) return;
		if (PaneViewModel != dispatchPane)
		{
			// Switched mid-import: retire the orphaned provisional so a project switch cannot strand it.
			new Elvoro.Persistence.Assets.AssetIntakeStore().TryRetire(picked.Id, picked.LocalPath);
			return;
		}
		dispatchPane.ChangeMapImage(picked);
	}

	public async Task ChangeMapImageFromAssetsAsync()
	{
		if (PaneViewModel is not { ActiveMap: not null } vm) return;
		var asset = await Dialogs.AssetPickerDialog.ShowAsync(TopLevel.GetTopLevel(this), vm.AvailableAssets);
		// The map image is only changed if the pane that opened the picker is still attached.
		if (asset is not null && PaneViewModel == vm) vm.ChangeMapImage(asset);
	}

	private void FitToMapImage()
	{
		if (Camera is null) return;
		// Fitting targets the map image's world rectangle and fills 85% of the viewport with it,
		// leaving a margin on every side.
		var (left, top, width, height) = _surface.ImageWorldBounds();
		Camera.AnimateToBounds(new Rect(left, top, width, height), fillFraction: 0.85);
	}

	protected override void InvalidateAfterResize()
	{
		_gridCanvas.InvalidateVisual();
		_surface.InvalidateVisual();
	}

	protected override bool TryHandleRightPress(double worldX, double worldY)
	{
		// While placing or drawing a region, a right press only cancels that mode and opens no
		// menu.
		if (_surface.IsPlacing)
		{
			_surface.CancelPlace();
			return true;
		}

		if (_surface.IsDrawingRegion)
		{
			_surface.CancelPolygonDraw();
			return true;
		}

		// Right-click a location opens its menu. Empty ground stays plain-pan.
		var point = _surface.HitTestAt(worldX, worldY);
		if (point is not null) ShowMarkerContextMenu(point);
		// Returning true on empty ground too means the right press is always consumed here.
		return true;
	}

	protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY) =>
		_surface.HandleLeftPress(worldX, worldY, e.KeyModifiers, e.ClickCount);

	// Empty canvas pans, unless Shift is held.
	protected override bool ShouldPanFromEmpty(PointerPressedEventArgs e, double worldX, double worldY) =>
		!e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _surface.IsEmptyAt(worldX, worldY);

	// Empty-canvas double-click zooms; on a location or subject it does nothing.
	protected override bool CanZoomOnDoubleClick(double worldX, double worldY) =>
		_surface.IsEmptyAt(worldX, worldY)
		&& _surface.SubjectHitTestAt(worldX, worldY) is null;

	protected override void OnHoverExit() => _surface.HandleHoverEnd();

	private void ShowMarkerContextMenu(LocationPoint point)
	{
		if (PaneViewModel is not { } vm) return;
		var name = _surface.LocationName(point.LocationTagId);
		var items = new List<Control>
		{
			ContextFlyouts.Item(string.IsNullOrEmpty(name) ? "Open location" : $"Open {name}",
				() => OnTagPeekRequested(point.LocationTagId))
		};
		// Every other place that tags this location, in any map (a location is one tag reused across maps).
		foreach (var otherPoint in vm.Map.GetAllPoints().Where(p =>
			         p.LocationTagId.Equals(point.LocationTagId) && p.MapImageId != _surface.ActiveMapId))
		{
			var otherMap = vm.Maps.FirstOrDefault(m => m.Id.Equals(otherPoint.MapImageId));
			// A point whose map is no longer in the pane's map list gets no entry.
			if (otherMap is not null)
				items.Add(ContextFlyouts.Item($"Go to {otherMap.Name}", () => GoToMap(otherMap, otherPoint.Position)));
		}

		var shapeItems = new List<Control>
		{
			ContextFlyouts.Item("Point", () => _surface.SetRegionShape(point, null)),
			ContextFlyouts.Item("Circle", () => _surface.SetRegionShape(point, MapRegionShapeKind.Circle)),
			ContextFlyouts.Item("Square", () => _surface.SetRegionShape(point, MapRegionShapeKind.Square)),
			ContextFlyouts.Item("Draw polygon…", () => _surface.BeginPolygonDraw(point))
		};
		items.Add(new MenuItem { Header = "Shape", ItemsSource = shapeItems });
		items.Add(ContextFlyouts.Item("Remove from this map", () => _surface.DeleteAt(point)));
		ContextFlyouts.Show(this, items);
	}

	/// <summary>
	///     Switch the active map and recenter on the same location — the way a location is reached on its
	///     other maps.
	/// </summary>
	private void GoToMap(MapImage map, MapPoint pointOnThatMap)
	{
		if (PaneViewModel is not { } vm || Camera is null) return;
		// The active map is switched before the position is read, so WorldPositionOf sees the
		// target map's layout.
		vm.ActiveMap = map;
		var (x, y) = _surface.WorldPositionOf(pointOnThatMap);
		var scale = Camera.Scale;
		// Zoom is kept and the offset puts the point at viewport centre: at scale 2 in an 800×600
		// view, world (100, 50) gives offsets 200 and 200.
		Camera.AnimateTo(scale, (Camera.ViewportSize.Width / 2) - (x * scale),
			(Camera.ViewportSize.Height / 2) - (y * scale));
	}

	private void OnTagPeekRequested(TagId tagId) => PaneViewModel?.EditSession.OpenTagPeek(tagId);

	private void OnSurfaceCommandFailed(Elvoro.Core.CommandCore.CommandError error) =>
		PaneViewModel?.StatusNotifications?.Warn(error.Message);

	/// <summary>Test seam: the surface's peek forward path. The concrete surface is a MapSurfaceLayer, so the test layer's RaisePeek isn't the real path.</summary>
	internal void RaiseTagPeekRequestedForTests(TagId tagId) => OnTagPeekRequested(tagId);

	private void BuildLayers()
	{
		_rootCanvas = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
		ComposeLayers(_rootCanvas, [_gridCanvas, _ambientLayer, _contentVisual, _surface]);
		_surface.AttachContentVisual(_contentVisual);
		_surface.TagPeekRequested += OnTagPeekRequested;
		_surface.PlaceCancelled += OnPlaceCancelled;
		_surface.CommandFailed += OnSurfaceCommandFailed;
	}

	private void OnPlaceCancelled()
	{
		// Clearing PlaceLocation keeps the view model in step when the surface ends a placement on
		// its own.
		if (PaneViewModel is not null) PaneViewModel.PlaceLocation = null;
	}

	protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs eventArgs)
	{
		// Ticking stops before the frame dispose message is sent, so no tick reaches the camera
		// after detach.
		StopFollowTweenTicking();
		_contentVisual.Send(new DisposeMapFrameMsg());
		base.OnDetachedFromVisualTree(eventArgs);
	}

	// Keeps the map image on screen (and not collapsed to a sliver).
	protected override void ClampCamera()
	{
		if (Camera is null) return;
		var (left, top, width, height) = _surface.ImageWorldBounds();
		// The 60 passed here keeps part of the image inside the surface bounds whatever the pan or
		// zoom.
		Camera.ClampToWorldBounds(left, top, width, height,
			_surface.Bounds.Width, _surface.Bounds.Height, 60d);
	}

	protected override void OnViewModelAttached(MapViewModel vm)
	{
		PushCamera(vm.Camera);
		// The camera is pushed before the view model gets this canvas, so anything it triggers on
		// attach already has a camera.
		vm.AttachCanvas(this);
		vm.Settings.Changed += OnSettingsChanged;
		// The grid dot setting is applied once on attach; later changes arrive through
		// OnSettingsChanged.
		ApplyGridDotsSetting(vm);
	}

	private void ApplyGridDotsSetting(MapViewModel vm) => _gridCanvas.SetVisible(vm.Settings.Current.ShowCanvasGridDots);

	private void OnSettingsChanged(Elvoro.AppDomain.Settings.UserSettings _)
	{
		if (PaneViewModel is { } vm) ApplyGridDotsSetting(vm);
	}

	protected override void OnViewModelDetached(MapViewModel vm)
	{
		// The timer is stopped first so a tick cannot touch a view model that is being let go.
		StopFollowTweenTicking();
		vm.DetachCanvas(this);
		// Unhooking the settings event lets a detached view model stop calling into this control.
		vm.Settings.Changed -= OnSettingsChanged;
	}
	protected override void OnCameraChanged() => OnCameraReaction();

	// A camera change re-clamps the camera, then refreshes the grid and repaints the surface.
	private void OnCameraReaction()
	{
		// Clamping comes first so the grid and surface repaint against the corrected camera.
		ClampCamera();
		_gridCanvas.InvalidateVisual();
		_surface.RequestRepaint();
	}
}
