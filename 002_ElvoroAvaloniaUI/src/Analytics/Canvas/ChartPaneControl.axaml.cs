using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Messages;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Analytics.Views.Shared;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Rendering.Effects;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.Analytics.Canvas;

/// <summary>
/// Canvas pane whose content is a compositor custom visual: every frame is drawn from retained
/// chart data sent through the visual's message channel, with no per-frame bitmaps. The pane also
/// hosts the ambient background effect for its window.
/// </summary>
public abstract class ChartPaneControl<TVm> : InteractiveCanvasControl<TVm, ChartInputLayer>, IAmbientPlacement
    where TVm : class, ICanvasPaneViewModel
{
    private readonly SolidColorBrush _accentBrush;
    private readonly SolidColorBrush _axisBrush;
    private readonly SolidColorBrush _contentSurfaceBrush;
    private readonly SolidColorBrush _emptyCellBrush;
    private readonly SolidColorBrush _graphEdgeBrush;
    private readonly SolidColorBrush _graphNodeBrush;
    private readonly SolidColorBrush _gridBrush;
    private readonly ChartInputLayer _inputLayer;
    private readonly SolidColorBrush _labelBrush;
    private readonly SolidColorBrush _inverseLabelBrush;
    private readonly SolidColorBrush _negativeBrush;
    private readonly SolidColorBrush _neutralBrush;
    private readonly SolidColorBrush _positiveBrush;
    private readonly SolidColorBrush _selectionRingBrush;
    private readonly SolidColorBrush _seriesPrimaryBrush;
    private readonly SolidColorBrush _seriesSecondaryBrush;
    private readonly SolidColorBrush _status1Brush;
    private readonly SolidColorBrush _status2Brush;
    private readonly SolidColorBrush _status3Brush;
    private readonly SolidColorBrush _status4Brush;
    private readonly SolidColorBrush _tagFallbackBrush;
    private readonly ThemedBrushSet _theme;
    private readonly SolidColorBrush _zeroLineBrush;
    private readonly SolidColorBrush _pageBackgroundBrush;
    private AmbientRenderer? _ambientRenderer;
    private AmbientEffectType _ambientType = AmbientEffectType.None;
    private TopLevel? _ambientTopLevel;
    private Control? _ambientSurface;
    private Point _ambientAnchorOffset;
    private Size _ambientAnchorWindow;
    private CameraControls? _cameraOverlay;
    private ChartFrameView? _frame;
    private bool _initialAutoFitApplied;
    private int _initialAutoFitGeneration;
    private Action? _pendingInitialAutoFit;
    private Action? _pendingDeferredFit;
    private ISceneEditSession? _sceneEditSession;

    private protected const string RequestedFocusSceneIdsProperty = "RequestedFocusSceneIds";

    /// <summary>
    /// Builds the pane's layers: the compositor content visual that draws the chart made by
    /// <paramref name="chartFactory"/>, and the transparent input layer above it. The themed
    /// brushes follow theme switches and resend the palette on every fade step; once a fade
    /// settles, the colour-derived chart data is refreshed. An <paramref name="interactive"/>
    /// pane routes pointer gestures (hover, click, pan, zoom) to its input layer; a display-only
    /// pane does not.
    /// </summary>
    protected ChartPaneControl(Func<ChartFrameModelBase> chartFactory, bool interactive = true)
        : base(usesInfiniteCanvas: false)
    {
        ArgumentNullException.ThrowIfNull(chartFactory);
        _theme = new ThemedBrushSet(SendPalette);
        _accentBrush = _theme.Register(AnalyticsPalette.Accent);
        _axisBrush = _theme.Register(AnalyticsPalette.AxisColor);
        _contentSurfaceBrush = _theme.Register(AnalyticsPalette.ContentSurface);
        _emptyCellBrush = _theme.Register(AnalyticsPalette.EmptyCell);
        _graphEdgeBrush = _theme.Register(AnalyticsPalette.GraphEdge);
        _graphNodeBrush = _theme.Register(AnalyticsPalette.GraphNode);
        _gridBrush = _theme.Register(AnalyticsPalette.GridColor);
        _labelBrush = _theme.Register(AnalyticsPalette.LabelColor);
        _inverseLabelBrush = _theme.Register(AnalyticsPalette.InverseLabel);
        _negativeBrush = _theme.Register(AnalyticsPalette.Negative);
        _neutralBrush = _theme.Register(AnalyticsPalette.Neutral);
        _positiveBrush = _theme.Register(AnalyticsPalette.Positive);
        _selectionRingBrush = _theme.Register(AnalyticsPalette.SelectionRing);
        _seriesPrimaryBrush = _theme.Register(AnalyticsPalette.SeriesPrimary);
        _seriesSecondaryBrush = _theme.Register(AnalyticsPalette.SeriesSecondary);
        _status1Brush = _theme.Register(AnalyticsPalette.Status1);
        _status2Brush = _theme.Register(AnalyticsPalette.Status2);
        _status3Brush = _theme.Register(AnalyticsPalette.Status3);
        _status4Brush = _theme.Register(AnalyticsPalette.Status4);
        _tagFallbackBrush = _theme.Register(AnalyticsPalette.TagFallback);
        _zeroLineBrush = _theme.Register(AnalyticsPalette.ZeroLineColor);
        _pageBackgroundBrush = _theme.Register(ResolvePageBackground);
        _theme.FadeCompleted = OnThemeFadeSettled;

        // Every pane gets its own chart model; the factory runs when the visual builds its handler.
        ContentVisual = new CompositorContentVisual(() => new ChartContentHandler(chartFactory()));
        _inputLayer = new ChartInputLayer { VerticalGuidePen = new Pen(_axisBrush, 1) };

        ClipToBounds = true;
        Focusable = interactive;
        LostFocus += OnPaneLostFocus;
        if (interactive)
        {
            HookPointerRouting();
        }
    }

    /// <summary>The root anchor whose translation drives sampled ambient; default when the pane is detached.</summary>
    internal Point AmbientAnchorOffset => _ambientAnchorOffset;

    /// <summary>The compositor content layer — a retained custom visual driven through its typed
    /// Send channel and redrawn at screen rate from the retained chart data.</summary>
    private protected CompositorContentVisual ContentVisual { get; }

    /// <summary>Visible canvas typography family carried by the same-tree content renderer.</summary>
    protected string CanvasFontFamily => ContentVisual.TypographyFamily;

    protected Action<double, double>? Hover
    {
        get => ContentLayer.Hover;
        // The setter writes the input layer directly. The getter reads the same object through
        // ContentLayer.
        set => _inputLayer.Hover = value;
    }

    protected void ShowLiveVerticalGuide(double worldX, double topWorldY, double bottomWorldY) =>
        _inputLayer.ShowVerticalGuide(worldX, topWorldY, bottomWorldY);

    protected void ClearLiveVerticalGuide() => _inputLayer.ClearVerticalGuide();

    /// <summary>The family chart frame, resolved lazily from the parent scope for deep-node leaves.</summary>
    protected ChartFrameView? HostFrame => _frame ??= this.FindControl<ChartFrameView>("Frame");

    /// <summary>The free-floating base viewer's own controls, resolved lazily when no
    /// <see cref="HostFrame"/> exists (the control is one canvas tree node, not a framed envelope).
    /// Null in the envelope case. FindControl crosses overlays but not TemplatedControl templates.</summary>
    private CameraControls? HostCameraOverlay => _cameraOverlay ??= this.FindControl<CameraControls>("CameraOverlay");

    /// <summary>
    /// The frame's commands take precedence; the camera overlay is used only when there is no
    /// frame.
    /// </summary>
    protected override ICanvasViewCommands? ViewCommands => HostFrame?.ViewCommands ?? HostCameraOverlay?.ViewCommands;

    protected override ChartInputLayer ContentLayer => _inputLayer;

    protected override IReadOnlyList<Control> SizedLayers => [ContentVisual, _inputLayer];

    /// <summary>True only inside an active chart theme-fade settle.</summary>
    protected bool IsThemeResync
    {
        get;
        private set;
    }

    /// <summary>Activates the shared hover readout for the same logical point that drives this pane.
    /// A prediction clearance maps its world distance through the pane's camera into the root point.</summary>
    protected void ReportHoverPosition(
        double worldX,
        double worldY,
        double? verticalClearanceWorldPx = null)
    {
        // Without a frame or a camera the hover point is silently not reported.
        if (HostFrame is not { } frame || Camera is not { } camera)
        {
            return;
        }

        // World distance is scaled into screen pixels by the camera scale. For example, 20 world
        // px at Scale 1.5 gives a clearance of 30.
        var clearance = verticalClearanceWorldPx is { } value
            ? value * camera.Scale
            : (double?)null;
        frame.ReportHoverPoint(
            ContentLayer,
            camera.WorldToScreen(new Point(worldX, worldY)),
            clearance);
    }

    /// <summary>
    /// This uses the cached frame field and does not resolve it. If HostFrame was never read,
    /// nothing is cleared.
    /// </summary>
    protected void ClearHoverPosition() => _frame?.ReportHoverPoint(null, null, null);

    /// <summary>Places the content visual and the input layer on the root canvas, whose background
    /// follows the page theme brush; the canvas also anchors the ambient effect.</summary>
    protected void ComposeChartLayers(Avalonia.Controls.Canvas rootCanvas)
    {
        _ambientSurface = rootCanvas;
        // A dynamic resource binding keeps the root background following theme changes without
        // resubscribing.
        rootCanvas.Bind(
            Panel.BackgroundProperty,
            new DynamicResourceExtension("ApplicationPageBackgroundThemeBrush"));
        ComposeLayers(rootCanvas, ContentVisual, _inputLayer);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Every attach resolves the renderer from the current ancestors' data contexts.
        _ambientRenderer = this.GetVisualAncestors()
            .OfType<Control>()
            .Select(static control => control.DataContext)
            .OfType<IAmbientRendererSource>()
            .Select(static source => source.AmbientRenderer)
            .FirstOrDefault();

        base.OnAttachedToVisualTree(e);
        _ambientTopLevel = TopLevel.GetTopLevel(this);
        // The surface is only set by ComposeChartLayers. If that has not run before attach, the
        // pane gets no anchor updates.
        if (_ambientSurface is not null)
        {
            _ambientSurface.LayoutUpdated += OnAmbientLayoutUpdated;
        }
        _ambientRenderer?.Register(this);
        // Posted at Loaded priority so the first anchor is read after layout has placed the
        // surface in the window.
        Dispatcher.UIThread.Post(UpdateAmbientAnchor, DispatcherPriority.Loaded);
        _theme.Attach();
        // The palette is resent on every attach, because the theme may have changed while the pane
        // was detached.
        SendPalette();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // The theme is detached first, so no theme callback can reach the visual while the pane is
        // being torn down.
        _theme.Detach();
        _ambientRenderer?.Unregister(this);
        if (_ambientSurface is not null)
        {
            _ambientSurface.LayoutUpdated -= OnAmbientLayoutUpdated;
        }
        _ambientTopLevel = null;
        // Resetting to default on detach means the first anchor after a re-attach never compares
        // equal, so it is always resent.
        _ambientAnchorOffset = default;
        _ambientAnchorWindow = default;
        // The renderer is resolved again on every attach, so it is dropped here rather than kept
        // across trees.
        _ambientRenderer = null;
        base.OnDetachedFromVisualTree(e);
    }

    EffectLayer IAmbientPlacement.Layer => EffectLayer.Scene;

    object? IAmbientPlacement.WindowKey => _ambientTopLevel;

    bool IAmbientPlacement.IgnoreGlobalSuspend => false;

    bool IAmbientPlacement.SharedFieldViewport => true;

    AmbientEffectType? IAmbientPlacement.EffectOverride => null;

    /// <summary>Checks the placement-level effect set by the shell through
    /// <see cref="IAmbientPlacement.SetEffect"/>.</summary>
    bool IAmbientPlacement.HasEffect => _ambientType != AmbientEffectType.None;

    bool IAmbientPlacement.Visible => IsEffectivelyVisible;

    void IAmbientPlacement.SetEffect(AmbientEffectType type)
    {
        _ambientType = type;
        // The type is stored so HasEffect reflects it, and it is also forwarded to the visual.
        ContentVisual.Send(new AmbientEffectMsg(type));
    }

    void IAmbientPlacement.SetIntensity(float intensity) =>
        ContentVisual.Send(new AmbientIntensityMsg(intensity));

    void IAmbientPlacement.SetDark(bool isDark) => ContentVisual.Send(new AmbientDarkMsg(isDark));

    void IAmbientPlacement.Activate() => ContentVisual.Send(new AmbientResumeMsg());

    void IAmbientPlacement.Deactivate() => ContentVisual.Send(new AmbientSuspendMsg());

    private void OnAmbientLayoutUpdated(object? sender, EventArgs e) => UpdateAmbientAnchor();

    private void UpdateAmbientAnchor()
    {
        if (_ambientTopLevel is null || _ambientSurface is null)
        {
            return;
        }
        // TranslatePoint yields null when the surface and the top level share no visual path; the
        // origin is used then.
        var offset = _ambientSurface.TranslatePoint(default, _ambientTopLevel) ?? default;
        var windowSize = _ambientTopLevel.ClientSize;
        // LayoutUpdated fires on every layout pass. The anchor message is sent only when the
        // offset or the window size actually changed.
        if (offset == _ambientAnchorOffset && windowSize == _ambientAnchorWindow)
        {
            return;
        }
        _ambientAnchorOffset = offset;
        _ambientAnchorWindow = windowSize;
        ContentVisual.Send(new AmbientAnchorMsg(offset.X, offset.Y, windowSize.Width, windowSize.Height));
    }

    protected override void OnBeforeViewModelDetached(TVm vm)
    {
        StopObservingSceneSession();
        // The pending initial fit and its applied flag are reset so the next VM gets its own first
        // sized fit.
        _pendingInitialAutoFit = null;
        _initialAutoFitApplied = false;
        // Advancing the generation invalidates any initial fit already posted for this VM.
        _initialAutoFitGeneration++;
        _pendingDeferredFit = null;
        // The applied focus is reset, so the first selection on the next VM is treated as new and
        // frames the camera.
        AppliedSceneFocusKeys = [];
        AppliedSceneFocusBounds = default;
        // Clears the retained chart content so the next VM does not briefly draw the previous
        // one's data.
        ContentVisual.Send(new ResetMsg());
    }

    /// <summary>Observes a scene-edit session until it closes, then clears the pane's interaction.
    /// Only one session may be observed per VM binding; the observation ends when the VM detaches.</summary>
    protected void ObserveSceneSessionClosure(ISceneEditSession sceneEditSession)
    {
        ArgumentNullException.ThrowIfNull(sceneEditSession);
        // A second session in one binding throws. The slot is freed only by
        // StopObservingSceneSession on VM detach.
        if (_sceneEditSession is not null)
        {
            throw new InvalidOperationException("A chart pane can observe only one scene session per VM binding.");
        }

        _sceneEditSession = sceneEditSession;
        _sceneEditSession.Changed += OnSceneEditSessionChanged;
    }

    private void StopObservingSceneSession()
    {
        if (_sceneEditSession is null)
        {
            return;
        }

        _sceneEditSession.Changed -= OnSceneEditSessionChanged;
        _sceneEditSession = null;
    }

    private void OnSceneEditSessionChanged()
    {
        // Only a transition to closed clears interaction; other session changes are ignored.
        if (_sceneEditSession is { IsOpen: false })
        {
            ClearAllInteraction();
        }
    }

    protected override void OnViewModelAttached(TVm vm)
    {
        PushCamera(vm.Camera);
        // The closure captures this VM. It is cleared in OnViewModelDetached so a later full sync
        // cannot build from a stale VM.
        ContentVisual.FullSync = () =>
        {
            BuildBatch(vm);
            ApplySceneFocus(vm);
        };
        OnProducerAttached(vm);
        // The producer attach settles columns synchronously; draw them on the next
        // compositor frame instead of waiting for the next VM notification.
        ContentVisual.RequestFullSync();
    }

    protected override void OnViewModelDetached(TVm vm)
    {
        Hover = null;
        ContentLayer.Click = null;
        // After this, no full sync can run until the next VM attaches.
        ContentVisual.FullSync = null;
        OnProducerDetached(vm);
    }

    protected override void OnViewModelPropertyChanged(PropertyChangedEventArgs e)
    {
        if (PaneViewModel is { } vm)
        {
            // The rebuild decision is made once per change, so BuildBatch and ApplySceneFocus see
            // the same answer.
            var rebuild = ShouldRebuild(e);
            if (rebuild)
            {
                BuildBatch(vm);
            }

            // Scene focus is re-applied after every rebuild and whenever the requested focus changes.
            if (rebuild || e.PropertyName == RequestedFocusSceneIdsProperty)
            {
                ApplySceneFocus(vm);
            }
        }

        // A deferred fit is retried on every property change, even when no VM is bound or nothing
        // was rebuilt.
        TryDeferredFit();
    }

    /// <summary>A value-equal camera re-issue still retries pending fits.</summary>
    protected override void OnCameraChanged() => TryDeferredFit();

    /// <summary>Fit/Reset commands realising the framed-chart protocol: Fit defers past an unsized
    /// viewport's zero-scale state; Reset resolves the camera at fire time.</summary>
    protected CanvasViewCommands StandardViewCommands(Action fitToContent)
    {
        ArgumentNullException.ThrowIfNull(fitToContent);
        return new()
        {
            Fit = () => RequestDeferredFit(fitToContent),
            Reset = () => PaneViewModel?.Camera?.ResetViewCommand.Execute(null),
        };
    }

    /// <summary>Builds the batch content from the view model. One batch is retained and redrawn
    /// as-is on any camera change.</summary>
    protected virtual void BuildBatch(TVm vm)
    {
    }

    /// <summary>Attaches change-notification producers once the view model binds.</summary>
    protected virtual void OnProducerAttached(TVm vm)
    {
    }

    /// <summary>Detaches the producers before the view model rebinds or the pane unloads.</summary>
    protected virtual void OnProducerDetached(TVm vm)
    {
    }

    /// <summary>Mirrors retained data selection into a typed visual effect, without a separate
    /// pane-level update method outside <see cref="OnViewModelPropertyChanged"/>.</summary>
    protected virtual void ApplySceneFocus(TVm vm)
    {
    }

    /// <summary>Receiver-declared retained effect used by every chart pane's selected-data cue.</summary>
    private protected static ItemEffectSpec SceneFocusSpec(double cornerRadius) => new(
        1d,
        1d,
        null,
        RgbaColorAdapter.ToRgbaColor(Colors.White),
        null,
        3d,
        (float)cornerRadius,
        RgbaColorAdapter.ToRgbaColor(Color.FromArgb(150, 255, 255, 255)),
        8d,
        3d,
        0,
        true);

    /// <summary>Applies every retained mark marker, then, when the keys or bounds changed, requests an
    /// animated camera move onto the explicit world bounds.</summary>
    private protected void MarkAndFrameSceneFocus(
        IReadOnlyList<ChartDatumKey> keys,
        Rect worldBounds,
        double cornerRadius)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // An empty key list sends a null spec and null keys, which removes the "selection" effect
        // instead of sending an empty set.
        ContentVisual.Send(keys.Count == 0
            ? new ChartEffectsMsg("selection", null, null)
            : new ChartEffectsMsg("selection", SceneFocusSpec(cornerRadius), keys));

        var changed = AppliedSceneFocusKeys.SequenceEqual(keys) && AppliedSceneFocusBounds == worldBounds;
        AppliedSceneFocusKeys = keys;
        // Bounds reset to default when nothing is selected. A later selection is then compared
        // against an empty state rather than stale bounds.
        AppliedSceneFocusBounds = keys.Count == 0 ? default : worldBounds;
        if (keys.Count == 0 || changed)
        {
            return;
        }

        // The camera animation goes through the deferred-fit path. It waits until the viewport has
        // a nonzero size and replaces any fit still pending.
        RequestDeferredFit(() => Camera?.AnimateToBounds(worldBounds, 0.85));
    }

    internal IReadOnlyList<ChartDatumKey> AppliedSceneFocusKeys { get; private set; } = [];

    internal Rect AppliedSceneFocusBounds { get; private set; }

    /// <summary>Most producers do content-affecting rebuilds; overrides filter their properties
    /// (word count changes do not need a content rebuild).</summary>
    protected virtual bool ShouldRebuild(PropertyChangedEventArgs e) => true;

    /// <summary>
    /// Defers an explicit fit-to-content until the viewport has a nonzero size. Retries on every
    /// camera-change/viewport-size signal, so a framed popout or tab root gets a settled size at
    /// materialization time.
    /// </summary>
    protected void RequestDeferredFit(Action fitToContent)
    {
        ArgumentNullException.ThrowIfNull(fitToContent);
        _pendingDeferredFit = fitToContent;
        TryDeferredFit();
    }

    /// <summary>Whether a pending fit in an unsized viewport can actually resolve — content to fit
    /// and a nonzero viewport (derived from the camera, not hand-tracked state).</summary>
    protected virtual bool HasFittableContent => true;

    /// <summary>
    /// A missing camera, a zero width or height, or no fittable content all keep a fit pending.
    /// </summary>
    private bool CanFitNow =>
        Camera is { ViewportSize: { Width: > 0, Height: > 0 } } && HasFittableContent;

    private void TryDeferredFit()
    {
        if (_pendingDeferredFit is not { } fitToContent || !CanFitNow)
        {
            return;
        }
        // The pending fit is cleared before it is invoked. If the fit changes the camera and
        // re-enters TryDeferredFit through OnCameraChanged, it does not run twice.
        _pendingDeferredFit = null;
        fitToContent();
    }

    /// <summary>
    /// Queues one explicit fit for the first sized bind of every VM lifetime. The marker advances on
    /// VM detach/attach, so a stale queued post cannot fit a later VM.
    /// </summary>
    protected void RequestInitialAutoFit(Action fitToContent)
    {
        ArgumentNullException.ThrowIfNull(fitToContent);
        // Once the initial fit has been applied for this VM lifetime, further requests are ignored
        // until the VM detaches.
        if (_initialAutoFitApplied)
        {
            return;
        }
        // First call wins for this bind, so a later request cannot replace the producer's content fit.
        _pendingInitialAutoFit ??= fitToContent;
        TryApplyInitialAutoFit();
    }

    private void TryApplyInitialAutoFit()
    {
        if (_initialAutoFitApplied
            || _pendingInitialAutoFit is not { } fitToContent
            || !CanFitNow
            || PaneViewModel is not { } viewModel)
        {
            return;
        }

        // This is marked applied before the post is queued. Repeated resize or request calls then
        // cannot queue a second initial fit in the same VM lifetime.
        _initialAutoFitApplied = true;
        _pendingInitialAutoFit = null;
        // Capture the generation before posting. A VM detach increments it, so a fit queued for an
        // earlier VM is dropped when the post runs.
        var generation = _initialAutoFitGeneration;
        Dispatcher.UIThread.Post(() =>
        {
            // Both checks are needed: the generation covers a detach, and the reference check
            // covers a different VM bound by the time the post runs.
            if (generation == _initialAutoFitGeneration && ReferenceEquals(PaneViewModel, viewModel))
            {
                fitToContent();
            }
        });
    }

    /// <summary>Refreshes only color-derived retained matter after theme flood progress is exact.</summary>
    protected virtual void RefreshThemeDerivedData(TVm viewModel)
    {
    }

    private void OnThemeFadeSettled()
    {
        if (PaneViewModel is not { } viewModel)
        {
            return;
        }

        // This is paint-only reentrancy; selection and camera state remain untouched.
        IsThemeResync = true;
        try
        {
            RefreshThemeDerivedData(viewModel);
            // The full sync rebuilds the batch on the next compositor frame with the refreshed
            // colours.
            ContentVisual.RequestFullSync();
        }
        finally
        {
            IsThemeResync = false;
        }
    }

    /// <summary>Theme-source backing for the root pane's unified page surface.</summary>
    private static Color ResolvePageBackground() =>
        ThemeResources.TryBrush("ApplicationPageBackgroundThemeBrush")
            is ISolidColorBrush brush
            ? brush.Color
            : ThemeResources.ResolveColor("BaseBackgroundColor", Color.FromRgb(21, 17, 16));

    private void SendPalette()
    {
        ContentVisual.Send(new ChartSurfaceMsg(
            RgbaColorAdapter.ToRgbaColor(_pageBackgroundBrush.Color)));
        ContentVisual.Send(CreatePaletteMessage());
    }

    /// <summary>The current palette message (for panes to cache and resend after a content sync).</summary>
    protected ChartPaletteMsg CreatePaletteMessage() => new(
            RgbaColorAdapter.ToRgbaColor(_axisBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_gridBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_zeroLineBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_labelBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_graphNodeBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_graphEdgeBrush.Color),
            RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.PassageGraphNode()),
            RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.PassageGraphEdge()),
            RgbaColorAdapter.ToRgbaColor(_seriesPrimaryBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_seriesSecondaryBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_status1Brush.Color),
            RgbaColorAdapter.ToRgbaColor(_status2Brush.Color),
            RgbaColorAdapter.ToRgbaColor(_status3Brush.Color),
            RgbaColorAdapter.ToRgbaColor(_status4Brush.Color),
            RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.RolePlant()),
            RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.RoleReveal()),
            RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.RoleMisdirect()),
            RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.RolePayoff()),
            RgbaColorAdapter.ToRgbaColor(_positiveBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_negativeBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_neutralBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_emptyCellBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_selectionRingBrush.Color),
            // Passage cards: translucent surface, readable labels, accent and tag fallback.
            RgbaColorAdapter.ToRgbaColor(_contentSurfaceBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_inverseLabelBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_accentBrush.Color),
            RgbaColorAdapter.ToRgbaColor(_tagFallbackBrush.Color));

    protected override void InvalidateAfterResize()
    {
        _inputLayer.InvalidateVisual();
        // A resize is the usual moment an unsized viewport becomes fittable, so both pending fit
        // kinds are retried here.
        TryDeferredFit();
        TryApplyInitialAutoFit();
        // Re-issue so a panel subscriber rebuilds a rows-zero branch it had skipped at a zero viewport.
        OnCameraChanged();
    }

    protected override bool ShouldPanFromEmpty(PointerPressedEventArgs e, double worldX, double worldY) => true;

    /// <summary>Clicking empty canvas releases the chart's committed interaction state and clears
    /// hover by the same action.</summary>
    protected sealed override void OnEmptyClickRelease()
    {
        ClearAllInteraction();
    }

    /// <summary>Clears remembered axes, accumulated selection, and expanded metadata without retaining
    /// world coordinates. Producers also use this for semantic replacement/reset (samples/scrub/data edit).</summary>
    protected virtual void ClearCommittedInteraction()
    {
    }

    /// <summary>
    /// Posted at Input priority so that a focus move into a child of the pane has settled before
    /// IsKeyboardFocusWithin is checked.
    /// </summary>
    private void OnPaneLostFocus(object? sender, RoutedEventArgs eventArgs) =>
        Dispatcher.UIThread.Post(ClearInteractionAfterFocusSettles, DispatcherPriority.Input);

    private void ClearInteractionAfterFocusSettles()
    {
        // Focus moving between children of the pane keeps the interaction; only focus leaving the
        // pane clears it.
        if (!IsKeyboardFocusWithin)
        {
            ClearAllInteraction();
        }
    }

    private void ClearAllInteraction()
    {
        ClearCommittedInteraction();
        // Committed state is cleared before hover, so a hover exit handler sees the
        // already-released selection.
        OnHoverExit();
    }

    /// <summary>Clears hover when a pan capture begins in chart space, so a hover guide and tooltip
    /// that tracked the pointer do not trail behind the moved camera. Only hover is cleared; committed
    /// interaction stays.</summary>
    protected override void OnPanCaptureBegin() => OnHoverExit();
}
