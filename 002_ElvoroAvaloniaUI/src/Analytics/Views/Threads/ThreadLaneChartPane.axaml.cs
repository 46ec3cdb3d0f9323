/*
 * Draws a thread timeline (one lane per thread, scene markers along each lane, optional overlay
 * ghosts and rules) and handles pointer and keyboard interaction with it. RefreshCompositor turns
 * the view model's rows and points into specs, sends the batch built by ThreadBatchBuilder to the
 * content visual, and stores the returned layout in _layout. Hit tests, keyboard navigation,
 * selection checks and fitting all read that stored layout afterwards. Hover, selection and
 * lane-label state is kept in private fields, and each change is sent to the compositor on a named
 * effect channel ("selection", "pin", "label-hover") and reported back to the view model. A press
 * only records what was hit; the click callback applies it, so selection toggles on release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Threads;
using Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using Elvoro.AvaloniaUI.Analytics.Views.Shared;
using Elvoro.AvaloniaUI.Analytics.Views;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Color;
using Avalonia.Media;
using Elvoro.Rendering.Canvas.Composition.Support;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Elvoro.AvaloniaUI.Analytics.Views.Threads;

public partial class ThreadLaneChartPane : ChartPaneControl<ThreadTimelinePaneViewModel>
{
    /// <summary>
    /// Applies no scale, border or glow; the only visible effect is Promote. It is sent on the
    /// "label-hover" channel for the lane whose label is under the pointer.
    /// </summary>
    static readonly ItemEffectSpec LaneLabelHoverSpec = new(
        ScaleFromCenter: 1.0,
        ItemOpacity: 1.0,
        Overlay: null,
        BorderColor: null,
        BorderFill: null,
        BorderWidth: 0.0,
        CornerRadius: 0.0,
        GlowColor: null,
        GlowBlur: 0.0,
        GlowSpread: 0.0,
        FadeInMs: 0,
        Promote: true);

    /// <summary>
    /// Replaced on every refresh. HandleClick looks up a lane's tag here by lane index, after a
    /// bounds check.
    /// </summary>
    IReadOnlyList<TagId> _laneTagIds = Array.Empty<TagId>();
    /// <summary>
    /// Lane whose label received the last left press, or -1. HandleClick reads it and resets it.
    /// </summary>
    int _pressedLaneLabelIndex = -1;
    /// <summary>
    /// Last lane index sent on the "label-hover" channel, with -1 meaning cleared.
    /// UpdateLaneLabelHover uses it to skip repeat sends.
    /// </summary>
    int _hoveredLaneLabelIndex = -1;

    /// <summary>
    /// BuildLayers must follow InitializeComponent, because it looks up the RootCanvas that the
    /// markup load creates.
    /// </summary>
    public ThreadLaneChartPane() : base(() => new ThreadTimeline(), true)
    {
        InitializeComponent();
        BuildLayers();
    }

    // ── Constants and fields ───────────────────────────────────────────

    // World-px clearance above a marker so a triggered detail chip lifts
    // clear of the lane chips.
    const double DetailChipLaneClearanceWorldPx = 43.0;

    // Corner radius of the scene-focus ring.
    const double ThreadFocusRingCornerRadius = 10.0;

    /// <summary>
    /// Marker under the pointer, or the one focused by the keyboard when nothing is selected. It
    /// takes priority over _selectedKey for the pin effect and for FocusedMarker.
    /// </summary>
    ChartDatumKey? _hoveredKey;
    /// <summary>
    /// The committed selection. Each refresh checks it against the new layout and clears it if its
    /// marker is gone.
    /// </summary>
    ChartDatumKey? _selectedKey;
    int? _hoveredRuleIndex; // overlay rule under the cursor, if any
    /// <summary>
    /// Reassigned on every RefreshCompositor, so hit tests and navigation always work against the
    /// most recently sent batch.
    /// </summary>
    ThreadTimelineGeometry.Layout _layout = default!;
    /// <summary>
    /// Marker hit by the last left press. It is set to null when the press lands on a lane label,
    /// and HandleClick consumes it.
    /// </summary>
    ThreadTimelineGeometry.MarkerGeometry? _pressCandidate;

    // ── Selection and focus support ─────────────────────────────────────

    static ItemEffectSpec SelectionSpec()
    {
        // A white 2px contour over a fill at alpha 50, using the focus-ring corner radius and not
        // promoted. A new spec is built on each call.
        var contour = Colors.White;
        return new ItemEffectSpec(
            ScaleFromCenter: 1.0,
            ItemOpacity: 1.0,
            Overlay: null,
            BorderColor: contour.ToRgbaColor(),
            BorderFill: contour.WithAlpha(50).ToRgbaColor(),
            BorderWidth: 2.0,
            CornerRadius: ThreadFocusRingCornerRadius,
            GlowColor: null,
            GlowBlur: 0.0,
            GlowSpread: 0.0,
            FadeInMs: 0,
            Promote: false);
    }

    /// <summary>
    /// Stronger than the selection ring: a 3px white border with radius 14 and a white glow (alpha
    /// 140, blur 6, spread 2), and it is promoted. It is sent on the "pin" channel for the hovered
    /// or selected marker.
    /// </summary>
    static ItemEffectSpec PinSpec()
    {
        var contour = Colors.White;
        return new ItemEffectSpec(
            ScaleFromCenter: 1.0,
            ItemOpacity: 1.0,
            Overlay: null,
            BorderColor: contour.ToRgbaColor(),
            BorderFill: null,
            BorderWidth: 3.0,
            CornerRadius: 14.0,
            GlowColor: contour.WithAlpha(140).ToRgbaColor(),
            GlowBlur: 6.0,
            GlowSpread: 2.0,
            FadeInMs: 0,
            Promote: true);
    }

    /// <summary>
    /// Raised with the marker ordinal when a selection is made or moved, and with -1 when it is
    /// cleared. The attached view model subscribes to it.
    /// </summary>
    public event Action<int>? SelectedIndexChanged;

    void BuildLayers()
    {
        var root = this.FindControl<global::Avalonia.Controls.Canvas>("RootCanvas")!;
        // Attaches the chart layers to the canvas declared in markup.
        ComposeChartLayers(root);
    }

    protected override void OnViewModelAttached(ThreadTimelinePaneViewModel vm)
    {
        // The camera is pushed and every callback is wired before RequestFullSync at the end, so
        // the sync it requests finds RefreshCompositor already set as FullSync.
        PushCamera(vm.Camera);
        Hover = HandleHover;
        ContentLayer.Click = HandleClick;
        SelectedIndexChanged += vm.SetThreadTimelineSelected;
        ObserveSceneSessionClosure(vm.SceneEditSession);
        ContentVisual.FullSync = () => RefreshCompositor(vm);
        if (Frame is { } frame) { frame.ViewCommands = StandardViewCommands(FitToContent);
            // The frame's view commands fit to content, and its fit-stretch request runs the
            // horizontal fit below.
            frame.FitXStretchRequested = FitHorizontalStretchToViewport; }
        ContentVisual.RequestFullSync();
    }

    protected override void OnViewModelDetached(ThreadTimelinePaneViewModel vm)
    {
        Hover = null;
        ContentLayer.Click = null;
        SelectedIndexChanged -= vm.SetThreadTimelineSelected;
        ContentVisual.FullSync = null;
        if (Frame is { } dframe) { dframe.ViewCommands = null;
            // Clears the stretch callback only if it still equals this pane's handler, so a
            // callback installed by someone else is left in place.
            if (dframe.FitXStretchRequested == (Action)FitHorizontalStretchToViewport) dframe.FitXStretchRequested = null; }
        // Runs after the view model's handler is removed, so the -1 this may raise does not reach
        // the detached view model.
        ClearSelection();
    }

    protected override void OnViewModelPropertyChanged(PropertyChangedEventArgs e)
    {
        // Any property change rebuilds and resends the whole batch.
        if (PaneViewModel is { } vm) RefreshCompositor(vm);
    }

    /// <summary>
    /// Keeps the detail chip on the selected marker while the camera moves. A chip that only
    /// follows a hovered marker is not re-reported here.
    /// </summary>
    protected override void OnCameraChanged() => RefreshSelectedAnchor();

    protected override void InvalidateAfterResize()
    {
        base.InvalidateAfterResize();
        // A rebuild is needed because the viewport width is one of the batch inputs.
        if (PaneViewModel is { } vm) RefreshCompositor(vm);
    }

    protected override void RefreshThemeDerivedData(ThreadTimelinePaneViewModel viewModel)
    {
        viewModel.RefreshThemeColors();
    }

    void RefreshCompositor(ThreadTimelinePaneViewModel vm)
    {
        var rows = vm.ThreadTimelineRows;
        var points = vm.ThreadTimelinePoints;
        var palette = CreatePaletteMessage();
        // Copied here so lane-label clicks use the same tag order as the lanes just built.
        _laneTagIds = vm.ThreadTimelineLaneTagIds;

        // One spec is built per point, in the same order. ApplySceneFocus and the view model
        // callbacks treat MarkerOrdinal as an index into this points list.
        var markers = new ThreadMarkerSpec[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            // Each beat role becomes one mark, coloured by its analytics role from the current
            // palette and keeping its source.
            var sources = point.BeatRoles
                .Select(moment => new ThreadMomentMarkSpec(
                    ThreadBatchBuilder.RoleColor(moment.AnalyticsRole, palette),
                    moment.Source))
                .ToArray();
            markers[i] = new ThreadMarkerSpec(
                point.RowIndex, point.SceneIndex, point.Label,
                ParseColor(point.ThreadColorHex).ToRgbaColor(), sources);
        }

        var laneSpecs = BuildLaneSpecs(rows, vm.ThreadTimelineLaneTagIds, vm.ThreadHealthByTagId);

        var overlayPoints = vm.OverlayPoints;
        var overlayGhosts = overlayPoints is { Count: > 0 }
            ? BuildOverlayGhosts(overlayPoints)
            : null;

        // Uses the content layer's width, or the pane's own width when the content layer has no
        // positive width yet, never below 0. Example: content layer 0 and pane 800 gives 800.
        var viewportSpanPx = Math.Max(0, (ContentLayer.Bounds.Width > 0 ? ContentLayer.Bounds.Width : Bounds.Width));
        var batchWork = ThreadBatchBuilder.Build(
            laneSpecs, vm.ThreadTimelineSceneCount, markers, vm.VerticalMarkers,
            overlayGhosts, vm.OverlaySceneCount, vm.OverlayLabel,
            LineXAxisSpanSpecs.From(vm.ThreadTimelineXAxisGroups),
            viewportWidth: viewportSpanPx,
            xStretch: vm.ThreadTimelineXStretch);
        // Stored before the send, so callbacks triggered by the new batch see the matching layout.
        _layout = batchWork.Layout;
        ContentVisual.Send(batchWork.Batch);

        // Fit the timeline to its content whenever there are lanes to show and
        // the viewport has real geometry.
        if (rows.Count > 0 && viewportSpanPx > 0)
        {
            RequestInitialAutoFit(FitToContent);
        }

        if (_selectedKey is { } key)
        {
            // The selected marker no longer exists in the new layout, so the selection is dropped
            // and -1 is raised.
            if (!TryFindMarker(_layout.Markers, key, out var selectedMarker))
            {
                ClearSelection();
            }
            else
            {
                // Sends the selection effect again for the new batch and re-anchors the chip at
                // the marker's new position.
                ContentVisual.Send(new ChartEffectsMsg("selection", SelectionSpec(), new[] { key }));
                ReportHoverPosition(selectedMarker.WorldX, selectedMarker.WorldY, DetailChipLaneClearanceWorldPx);
            }
        }

        // Pin and scene focus come last, so their keys and rectangles refer to the layout just
        // stored.
        UpdatePinChannel();
        ApplySceneFocus(vm);
    }

    protected override void ApplySceneFocus(ThreadTimelinePaneViewModel vm)
    {
        // Collects the key of every marker whose point belongs to a requested scene, and tracks
        // the smallest and largest WorldX among those matches.
        var requested = vm.RequestedFocusSceneIds;
        var points = vm.ThreadTimelinePoints;
        var matches = new List<ChartDatumKey>();
        var focusMinX = double.MaxValue;
        var focusMaxX = double.MinValue;
        if (requested.Count > 0 && _layout.Markers.Count > 0)
        {
            // Reuses the set if it already is a HashSet<Guid>; otherwise copies it once, so each
            // lookup in the loop is a hash lookup.
            var requestedSet = requested as HashSet<Guid> ?? new HashSet<Guid>(requested);
            foreach (var geometry in _layout.Markers)
            {
                // The unsigned cast rejects negative ordinals and ordinals past the end of the
                // list in a single comparison.
                if ((uint)geometry.MarkerOrdinal >= (uint)points.Count)
                    continue;
                if (!requestedSet.Contains(points[geometry.MarkerOrdinal].SceneId.Value))
                    continue;
                matches.Add(geometry.Key);
                focusMinX = Math.Min(focusMinX, geometry.WorldX);
                focusMaxX = Math.Max(focusMaxX, geometry.WorldX);
            }
        }

        if (matches.Count == 0)
        {
            // With no matches it passes an empty key list and a default rectangle.
            MarkAndFrameSceneFocus(Array.Empty<ChartDatumKey>(), default, ThreadFocusRingCornerRadius);
            return;
        }

        // Frame a column-wide band (lane top-to-bottom, the matched markers'
        // span) rather than each marker's tiny mark box so the ring reads as
        // "this scene, across the lanes" instead of hugging individual dots.
        var columnPadWorld = 14.0;
        // Example: matches at X 100 and 160 give a rectangle from X 86 with width 88, spanning the
        // full plot height. A single match at X 100 gives width 28.
        var worldRect = new Rect(
            focusMinX - columnPadWorld,
            _layout.WorldPlotRect.Top,
            (focusMaxX - focusMinX) + (columnPadWorld * 2.0),
            _layout.WorldPlotRect.Height);
        MarkAndFrameSceneFocus(matches, worldRect, ThreadFocusRingCornerRadius);
    }

    static ThreadLaneSpec[] BuildLaneSpecs(
        IReadOnlyList<ThreadLaneSpec> rows,
        IReadOnlyList<TagId> laneTagIds,
        IReadOnlyDictionary<Guid, Elvoro.VisualCore.Analytics.Diagnostics.ThreadHealthSummary> healthByTagId)
    {
        // Copies each row with only its warning badge colour changed, keeping the same order.
        var laneSpecs = new ThreadLaneSpec[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            // A lane gets the caution badge only when it has a tag, that tag has a health entry,
            // and the entry has open plants or unresolved endings. Example: 0 open plants and 2
            // unresolved endings means the badge is shown.
            var hasUnresolved = i < laneTagIds.Count
                && healthByTagId.TryGetValue(laneTagIds[i].Value, out var health)
                && (health.OpenPlantCount > 0 || health.UnresolvedEndingCount > 0);
            laneSpecs[i] = rows[i] with
            {
                WarningBadgeColor = hasUnresolved
                    ? AnalyticsPalette.Caution().ToRgbaColor()
                    : null,
            };
        }
        return laneSpecs;
    }

    static ThreadOverlayGhostSpec[] BuildOverlayGhosts(IReadOnlyList<ThreadTimelinePointVm> overlayPoints)
    {
        // One ghost per overlay point: its row, its scene and its parsed thread colour.
        var ghosts = new ThreadOverlayGhostSpec[overlayPoints.Count];
        for (var i = 0; i < overlayPoints.Count; i++)
        {
            var point = overlayPoints[i];
            ghosts[i] = new ThreadOverlayGhostSpec(
                point.RowIndex,
                point.SceneIndex,
                ParseColor(point.ThreadColorHex).ToRgbaColor());
        }
        return ghosts;
    }

    static bool TryFindMarker(IReadOnlyList<ThreadTimelineGeometry.MarkerGeometry> markers, ChartDatumKey key, out ThreadTimelineGeometry.MarkerGeometry marker)
    {
        // Linear scan that returns the first marker with an equal key; when none matches, the out
        // value is default.
        for (var i = 0; i < markers.Count; i++)
        {
            if (markers[i].Key.Equals(key))
            {
                marker = markers[i];
                return true;
            }
        }
        marker = default;
        return false;
    }

    static Color ParseColor(string hex)
        => BrushCache.ParseColor(hex, AnalyticsPalette.Neutral());

    void HandleHover(double worldX, double worldY)
    {
        // Overlay rules first — their names show as a tooltip on hover.
        var ruleHit = RuleHitTest(worldX, worldY);
        // The tooltip is only reset when the rule under the pointer changes, not on every move.
        if (ruleHit != _hoveredRuleIndex)
        {
            _hoveredRuleIndex = ruleHit;
            ToolTip.SetTip(this, ruleHit is { } r ? _layout.Rules[r].Name : null);
        }
        if (ruleHit != null)
            return; // rule tooltips own the pointer; markers stay lit on their own

        var hit = NearestMarker(worldX, worldY);
        // Lane-label hover is active only when no marker is hit, so a marker hit clears any label
        // highlight.
        UpdateLaneLabelHover(hit == null ? LaneLabelIndexAt(worldX, worldY) : -1);
        SetHoveredMarker(hit);
    }

    /// <summary>Which overlay rule a world point is on, tested only against
    /// each rule's caption position at the top of the plot.</summary>
    int? RuleHitTest(double worldX, double worldY)
    {
        // Returns null when there are no rules or no camera with a positive scale, which also
        // guards the division below.
        if (_layout.Rules.Count == 0 || Camera is not { Scale: > 0 } camera)
            return null;
        var captionWorldY = _layout.WorldPlotRect.Top + 14.0; // lane-0 tick center
        // The screen hit radius is the clamped badge radius plus 8px, converted to world units by
        // dividing by the scale. Example: if the badge radius is 8 at scale 2, the hit radius is
        // (8+8)/2 = 8 world units.
        var hitPx = (ChartSpacing.ClampedBadgeScreenRadius( 8, 4, 11, camera.Scale) + 8.0) / camera.Scale;
        var best = -1;
        var bestD = hitPx;
        for (var i = 0; i < _layout.Rules.Count; i++)
        {
            var dx = _layout.Rules[i].WorldX - worldX;
            var dy = captionWorldY - worldY;
            var d = Math.Sqrt(dx * dx + dy * dy);
            // Keeps the closest rule strictly inside the radius; on a tie the earlier rule wins.
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }
        return best < 0 ? null : best;
    }

    void SetHoveredMarker(ThreadTimelineGeometry.MarkerGeometry? hit)
    {
        var key = hit?.Key;
        // An unchanged key returns early, which also skips the pin resend and the view model
        // callback.
        if (key == _hoveredKey)
        {
            return;
        }

        _hoveredKey = key;
        UpdatePinChannel();
        // The chip follows a hovered marker only when nothing is selected. Otherwise it stays on
        // the selection, or is cleared when there is no selection.
        if (hit is { } geometry && _selectedKey == null)
        {
            ReportHoverPosition(geometry.WorldX, geometry.WorldY, DetailChipLaneClearanceWorldPx);
        }
        else
        {
            AnchorToSelectionOrClear();
        }
        // Reports -1 when no marker is hovered.
        PaneViewModel?.SetThreadTimelineHover(hit?.MarkerOrdinal ?? -1);
    }

    protected override void OnHoverExit()
    {
        // Clears only the pieces of state that are set, then drops label and marker hover.
        if (_hoveredRuleIndex != null)
        {
            _hoveredRuleIndex = null;
            ToolTip.SetTip(this, null);
        }
        UpdateLaneLabelHover(-1);
        SetHoveredMarker(null);
    }

    // ── Keyboard navigation ─────────────────────────────────────────────

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // Take keyboard focus on hover so arrow-key navigation works
        // without a click.
        ContentLayer.Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!e.Handled)
        {
            // Escape is handled even when there are no markers; the arrow keys and Enter need at
            // least one marker.
            if (e.Key == Key.Escape)
            {
                DismissAll();
                e.Handled = true;
            }
            else if (_layout.Markers.Count > 0)
            {
                switch (e.Key)
                {
                    case Key.Left:
                        MoveFocusWithinLane(-1);
                        e.Handled = true;
                        break;
                    case Key.Right:
                        MoveFocusWithinLane(1);
                        e.Handled = true;
                        break;
                    case Key.Up:
                        MoveFocusAcrossLanes(-1);
                        e.Handled = true;
                        break;
                    case Key.Down:
                        MoveFocusAcrossLanes(1);
                        e.Handled = true;
                        break;
                    case Key.Enter:
                        if (FocusedMarker() is { } focused)
                        {
                            CommitMarker(focused);
                        }
                        // Enter is marked handled even when no marker is focused.
                        e.Handled = true;
                        break;
                }
            }
        }

        // Called whether or not a key was handled here.
        base.OnKeyDown(e);
    }

    protected override void ClearCommittedInteraction() => DismissAll();

    /// <summary>The marker keyboard navigation acts on: whatever is hovered
    /// right now, else the committed selection.</summary>
    ThreadTimelineGeometry.MarkerGeometry? FocusedMarker()
    {
        // The hovered key is tried first, then the selected key. The result is null if neither key
        // is found in the current layout.
        var key = _hoveredKey ?? _selectedKey;
        return key is { } k && TryFindMarker(_layout.Markers, k, out var marker) ? marker : null;
    }

    /// <summary>Left/Right: step along the current lane's own points, in
    /// scene order.</summary>
    void MoveFocusWithinLane(int direction)
    {
        var focused = FocusedMarker();
        // With nothing focused, navigation starts in lane 0.
        var lane = focused?.Key.Series ?? 0;
        var lanePoints = MarkersInLane(lane);
        if (lanePoints.Count == 0)
        {
            return;
        }
        // Passes the focused key's Index as the starting point, or -1 when the focused marker is
        // not in this lane; SequentialNav picks the next position.
        var fromIndex = focused is { } f && f.Key.Series == lane ? f.Key.Index : -1;
        var nextIndex = direction < 0
            ? SequentialNav.Previous(fromIndex, lanePoints.Count)
            : SequentialNav.Next(fromIndex, lanePoints.Count);
        SetKeyboardFocusedMarker(lanePoints[nextIndex]);
    }

    /// <summary>Up/Down: switch to a neighbouring lane at the closest scene
    /// position to where the current point sits (by WorldX), skipping any
    /// empty lane.</summary>
    void MoveFocusAcrossLanes(int direction)
    {
        var laneCount = _layout.Lanes.Count;
        if (laneCount == 0)
        {
            return;
        }
        var focused = FocusedMarker();
        var lane = focused?.Key.Series ?? 0;
        double? referenceWorldX = focused is { } f ? f.WorldX : (double?)null;
        for (var step = 1; step <= laneCount; step++)
        {
            // Wraps around in both directions. Example: lane 0, direction -1, 3 lanes gives ((-1 %
            // 3) + 3) % 3 = 2. At most laneCount steps are taken, so the starting lane is tried
            // last, and nothing happens if every lane is empty.
            lane = ((lane + direction) % laneCount + laneCount) % laneCount;
            var lanePoints = MarkersInLane(lane);
            if (lanePoints.Count == 0)
            {
                continue;
            }
            // Lands on the marker nearest the focused marker's X. With nothing focused, it takes
            // the lane's first marker.
            var target = referenceWorldX is { } refX
                ? NearestByWorldX(lanePoints, refX)
                : lanePoints[0];
            SetKeyboardFocusedMarker(target);
            return;
        }
    }

    /// <summary>Keyboard-driven version of SetHoveredMarker. Without a
    /// committed selection it hovers the marker; with one it moves the
    /// selection directly and reports the new ordinal.</summary>
    void SetKeyboardFocusedMarker(ThreadTimelineGeometry.MarkerGeometry marker)
    {
        if (_selectedKey == null)
        {
            SetHoveredMarker(marker);
            return;
        }
        // Hover is cleared so the pin channel falls back to the moved selection.
        _hoveredKey = null;
        _selectedKey = marker.Key;
        ContentVisual.Send(new ChartEffectsMsg("selection", SelectionSpec(), new[] { marker.Key }));
        UpdatePinChannel();
        ReportHoverPosition(marker.WorldX, marker.WorldY, DetailChipLaneClearanceWorldPx);
        SelectedIndexChanged?.Invoke(marker.MarkerOrdinal);
    }

    /// <summary>All of a lane's points, sorted by their key index.</summary>
    List<ThreadTimelineGeometry.MarkerGeometry> MarkersInLane(int laneIndex)
    {
        var markers = _layout.Markers;
        var result = new List<ThreadTimelineGeometry.MarkerGeometry>();
        for (var i = 0; i < markers.Count; i++)
        {
            if (markers[i].Key.Series == laneIndex)
            {
                result.Add(markers[i]);
            }
        }
        // Sorted by key index, since the layout's marker order is not relied on here.
        result.Sort((a, b) => a.Key.Index.CompareTo(b.Key.Index));
        return result;
    }

    static ThreadTimelineGeometry.MarkerGeometry NearestByWorldX(
        IReadOnlyList<ThreadTimelineGeometry.MarkerGeometry> markers, double worldX)
    {
        // Expects a non-empty list; MoveFocusAcrossLanes skips empty lanes before calling. On a
        // tie the earlier marker wins.
        var best = markers[0];
        var bestDistance = Math.Abs(best.WorldX - worldX);
        for (var i = 1; i < markers.Count; i++)
        {
            var distance = Math.Abs(markers[i].WorldX - worldX);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = markers[i];
            }
        }
        return best;
    }

    void DismissAll()
    {
        UpdateLaneLabelHover(-1);
        // Selection is cleared before hover, so SetHoveredMarker(null) finds no selection and
        // clears the chip position instead of re-anchoring it.
        ClearSelection();
        SetHoveredMarker(null);
    }

    ThreadTimelineGeometry.MarkerGeometry? NearestMarker(double worldX, double worldY)
    {
        var markers = _layout.Markers;
        ThreadTimelineGeometry.MarkerGeometry? nearest = null;
        // Only markers closer than 14 world units count. Unlike the rule hit test, this radius is
        // not scaled by the camera.
        var bestDistance = 14.0;
        for (var i = 0; i < markers.Count; i++)
        {
            var marker = markers[i];
            var dx = marker.WorldX - worldX;
            var dy = marker.WorldY - worldY;
            var distance = Math.Sqrt((dx * dx) + (dy * dy));
            if (distance < bestDistance)
            {
                bestDistance = distance;
                nearest = marker;
            }
        }
        return nearest;
    }

    int LaneLabelIndexAt(double worldX, double worldY)
    {
        // Label hits are limited to the gutter from X 0 to the plot's left edge.
        if (worldX < 0 || worldX > _layout.PlotLeft)
        {
            return -1;
        }

        var lanes = _layout.Lanes;
        var halfBand = 37.0;
        for (var i = 0; i < lanes.Count; i++)
        {
            // Each lane claims a band of ±37 world units around its centre line; if bands overlap,
            // the lower-indexed lane wins.
            if (worldY >= lanes[i].WorldY - halfBand && worldY <= lanes[i].WorldY + halfBand)
            {
                return i;
            }
        }
        return -1;
    }

    void UpdateLaneLabelHover(int laneIndex)
    {
        if (laneIndex == _hoveredLaneLabelIndex)
        {
            return;
        }

        _hoveredLaneLabelIndex = laneIndex;
        // The effect is keyed by the lane with index -1, meaning the label rather than a marker. A
        // negative lane index clears the channel.
        ContentVisual.Send(laneIndex >= 0
            ? new ChartEffectsMsg("label-hover", LaneLabelHoverSpec, new[] { new ChartDatumKey(laneIndex, -1) })
            : new ChartEffectsMsg("label-hover", Spec: null, Ids: null));
        PaneViewModel?.SetThreadLaneHealthHover(laneIndex);
    }

    // ── Selection toggle ─────────────────────────────────────────────

    protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY)
    {
        // Hit-test at press, but defer the selection toggle to release — so a
        // press+drag (which the camera turns into a pan) never toggles it.
        var hit = NearestMarker(worldX, worldY);
        // A marker hit takes priority over the lane label it may overlap.
        if (hit != null)
        {
            _pressCandidate = hit;
            // Reset so the later click commits the marker rather than a stale label press.
            _pressedLaneLabelIndex = -1;
            ContentLayer.ArmClick(worldX, worldY, 4.0);
            return true;
        }

        var laneIndex = LaneLabelIndexAt(worldX, worldY);
        if (laneIndex < 0)
        {
            // Returning false leaves the press to the base class.
            return false;
        }

        _pressCandidate = null;
        _pressedLaneLabelIndex = laneIndex;
        ContentLayer.ArmClick(worldX, worldY, 4.0);
        return true;
    }

    void HandleClick()
    {
        // A pending marker candidate wins; it is consumed before committing so it cannot fire
        // twice.
        if (_pressCandidate is { } hit)
        {
            _pressCandidate = null;
            CommitMarker(hit);
            return;
        }

        var laneIndex = _pressedLaneLabelIndex;
        // Reset before validation, so each press produces at most one peek.
        _pressedLaneLabelIndex = -1;
        if ((uint)laneIndex >= (uint)_laneTagIds.Count)
        {
            return;
        }

        // Hover and selection are dismissed before the tag peek opens.
        DismissAll();
        PaneViewModel?.OpenLaneTagPeek(_laneTagIds[laneIndex]);
    }

    void CommitMarker(ThreadTimelineGeometry.MarkerGeometry marker)
    {
        // Clicking the selected marker again unselects it.
        if (_selectedKey is { } selected && selected == marker.Key)
        {
            ClearSelection();
            return;
        }

        _selectedKey = marker.Key;
        ContentVisual.Send(new ChartEffectsMsg("selection", SelectionSpec(), new[] { marker.Key }));
        UpdatePinChannel();
        ReportHoverPosition(marker.WorldX, marker.WorldY, DetailChipLaneClearanceWorldPx);
        // Same sequence as the keyboard path: set the key, send the selection effect, update the
        // pin, anchor the chip, then raise the ordinal.
        SelectedIndexChanged?.Invoke(marker.MarkerOrdinal);
    }

    void ClearSelection()
    {
        // Returns early when nothing is selected, so -1 is raised only when a selection actually
        // ends.
        if (_selectedKey == null)
        {
            return;
        }

        _selectedKey = null;
        ContentVisual.Send(new ChartEffectsMsg("selection", Spec: null, Ids: null));
        UpdatePinChannel();
        SelectedIndexChanged?.Invoke(-1);
    }

    void RefreshSelectedAnchor()
    {
        if (_selectedKey is { } key && TryFindMarker(_layout.Markers, key, out var marker))
        {
            ReportHoverPosition(marker.WorldX, marker.WorldY, DetailChipLaneClearanceWorldPx);
        }
    }

    void AnchorToSelectionOrClear()
    {
        if (_selectedKey is { } key && TryFindMarker(_layout.Markers, key, out var marker))
        {
            ReportHoverPosition(marker.WorldX, marker.WorldY, DetailChipLaneClearanceWorldPx);
        }
        else
        {
            ClearHoverPosition();
        }
    }

    void UpdatePinChannel()
    {
        // The hovered key wins over the selection, and at most one marker is pinned at a time.
        var active = _hoveredKey ?? _selectedKey;
        if (active is { } key)
        {
            ContentVisual.Send(new ChartEffectsMsg("pin", PinSpec(), new[] { key }));
        }
        else
        {
            ContentVisual.Send(new ChartEffectsMsg("pin", Spec: null, Ids: null));
        }
    }

    // ── Fit ───────────────────────────────────────────────────────────

    public void FitToContent()
    {
        // Does nothing without a camera.
        if (Camera is not { } camera)
        {
            return;
        }
        var rect = _layout.WorldPlotRect;
        // Animates the camera to frame the whole plot rectangle at a fill fraction of 0.85.
        camera.AnimateToBounds(new Rect(rect.Left, rect.Top, rect.Width, rect.Height), fillFraction: 0.85);
    }

    void FitHorizontalStretchToViewport()
    {
        if (HostFrame is not { } frame || Camera is not { Scale: > 0 } camera)
        {
            return;
        }
        // The stretch factor is at least the frame's minimum. Example: with a natural width of
        // 1000 and a factor of 2, the viewport width passed on is 500.
        var k = Math.Max(frame.XStretchMinimum, frame.XStretchValue);
        var naturalWidth = _layout.PlotRight - _layout.PlotLeft;
        if (naturalWidth <= 0) return;
        var viewportWidth = naturalWidth / k;
        // Slack is the extra world width of the plot rectangle beyond its natural width; it is
        // passed to the frame together with the plot's left edge.
        var slack = _layout.WorldPlotRect.Width - naturalWidth;
        frame.FitXStretchToViewport(slack, viewportWidth, camera, left: _layout.WorldPlotRect.Left);
    }
}
