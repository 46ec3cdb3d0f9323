using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Analytics.Views.Shared;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.Rendering.Canvas.Composition.Support;
using GeometryRect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Analytics.Canvas
{
    /// <summary>
    /// Single-series interactive line/area chart pane, with hover and pin feedback on its
    /// plot points and tooltips on its markers.
    /// </summary>
    public abstract class LineAreaChartPaneControl<TVm> : ChartPaneControl<TVm>
        where TVm : class, ICanvasPaneViewModel
    {
        /// <summary>
        /// The chart factory is passed to the base as a lambda, so each pane gets its own
        /// LineAreaChart instance.
        /// </summary>
        protected LineAreaChartPaneControl(bool interactive = true)
            : base(() => new LineAreaChart(), interactive)
        {
        }

        /// <summary>
        /// Holds the last computed layout. Hit tests, focus, keyboard stepping and fitting all read
        /// series 0 from it, so only the first series takes part in interaction.
        /// </summary>
        private protected LineAreaChartGeometry.Layout Layout;

        /// <summary>Marker radius used to pad point hit tests and focus rects.</summary>
        protected double MarkerRadius;

        /// <summary>Highlight applied at a marker while it is hovered. Override to change the feedback.</summary>
        protected virtual ItemEffectSpec HoverSpec => DefaultHoverSpec;

        /// <summary>Highlight applied at a marker while it is pinned. Null disables pinning entirely.</summary>
        protected virtual ItemEffectSpec PinSpec => DefaultPinSpec;

        /// <summary>
        /// Maximum drift between press and release for a tap to count as a click; past it the
        /// gesture becomes a pan.
        /// </summary>
        protected virtual double ClickSlopWorldPx => 4.0;

        /// <summary>True lets the arrow keys step the pin across plot points and Escape clear it.</summary>
        protected virtual bool EnableKeyboardSelection => PinSpec is not null;

        /// <summary>Point indices that keyboard selection steps over.</summary>
        protected virtual IReadOnlySet<int>? KeyboardSelectionSkipIndices => null;

        /// <summary>Hovered plot point, or null when nothing is hovered.</summary>
        protected ChartDatumKey? HoveredKey { get; private set; }

        /// <summary>Currently pinned plot point, or -1.</summary>
        protected int PinnedIndex { get; private set; } = -1;

        private const double FocusRingCornerRadius = 12.0;

        /// <summary>
        /// Sealed so subclasses cannot skip the shared hover and click wiring. Per-pane setup goes
        /// in OnLineAttached, which runs last and can rely on everything above being in place.
        /// </summary>
        protected sealed override void OnProducerAttached(TVm vm)
        {
            Hover = HandleHover;
            // Click is hooked up only when pinning is enabled. With a null PinSpec the content
            // layer never raises Click for this pane.
            if (PinSpec is not null)
            {
                ContentLayer.Click = HandleClick;
            }
            if (vm is ChartPaneViewModelBase chart)
            {
                ObserveSceneSessionClosure(chart.SceneEditSession);
            }
            // Wire the horizontal stretch control's fit-to-viewport button to this pane type's chart frame.
            if (HostFrame is { } frame)
            {
                // Replaces any earlier fit handler on the frame. Detach clears it only if it is
                // still this pane's handler, so a pane attached later keeps its own.
                frame.FitXStretchRequested = FitHorizontalStretchToViewport;
            }
            OnLineAttached(vm);
        }

        /// <summary>
        /// Pin and press state are reset without calling SetPinned, so no "pin" effect message or
        /// OnSelectionCommitted fires while detaching.
        /// </summary>
        protected sealed override void OnProducerDetached(TVm vm)
        {
            PinnedIndex = -1;
            _pressCandidateIndex = -1;
            _hoveredMarkerIndex = null;
            // Checks that the frame's handler is still this pane's before clearing it, so
            // detaching never removes a handler another pane installed.
            if (HostFrame is { } frame && frame.FitXStretchRequested == FitHorizontalStretchToViewport)
            {
                frame.FitXStretchRequested = null;
            }
            OnLineDetached(vm);
        }

        /// <summary>Per-pane wiring hook called from OnProducerAttached after the base chart wiring.</summary>
        protected virtual void OnLineAttached(TVm vm)
        {
        }

        /// <summary>Per-pane teardown hook called from OnProducerDetached after the base teardown.</summary>
        protected virtual void OnLineDetached(TVm vm)
        {
        }

        /// <summary>
        /// Scale-aware horizontal stretch fit for this pane type; does nothing when there are no
        /// points or the camera has no scale yet.
        /// </summary>
        protected void ApplyHorizontalStretchFit(ChartFrameView frame)
        {
            // A camera with no positive scale would break the fit math. With no points there is no
            // span to fit.
            if (Layout.PointCount <= 0 || Camera is not { Scale: > 0 } camera)
            {
                return;
            }
            // Points are spaced 22 world units apart at stretch 1. Example: 11 points give a span
            // of 10 × 22 = 220. A single point is treated as one gap so the span is never zero.
            double span = Math.Max(1, Layout.PointCount - 1) * 22.0;
            // chromeX is the plot width that does not come from point spacing. It is found by
            // taking the currently stretched span away from the plot width.
            double chromeX = Layout.WorldPlotRect.Width - (span * frame.XStretchValue);
            frame.FitXStretchToViewport(chromeX, span, camera, Layout.WorldPlotRect.Left);
        }

        private void FitHorizontalStretchToViewport()
        {
            if (HostFrame is { } frame)
            {
                ApplyHorizontalStretchFit(frame);
            }
        }

        /// <summary>
        /// Initial horizontal stretch that fits the plot width at a scale filling 85 percent of the
        /// viewport height, or null when the viewport or layout cannot support a fit yet.
        /// </summary>
        private protected double? FittedInitialXStretch(
            double appliedXStretch,
            double minimumStretch,
            double maximumStretch)
        {
            // The fit divides by viewport and plot sizes, so any zero or negative dimension
            // returns null instead of a stretch.
            if (Camera is not { } camera || camera.ViewportSize is { Width: <= 0 } or { Height: <= 0 })
            {
                return null;
            }
            if (Layout.PointCount <= 0)
            {
                return null;
            }
            Elvoro.VisualCore.Geometry.Rect worldPlotRect = Layout.WorldPlotRect;
            if (worldPlotRect.Height <= 0)
            {
                return null;
            }
            double span = Math.Max(1, Layout.PointCount - 1) * 22.0;
            // Clamped at zero so a stretch wider than the plot cannot produce negative chrome.
            double chromeX = Math.Max(0, worldPlotRect.Width - (span * appliedXStretch));
            // Chooses the scale at which the plot height fills 85% of the viewport height.
            // Example: a 600 px viewport and a 300-unit plot give a scale of 1.7. The result is
            // limited to between 0.05 and the camera's maximum scale.
            double targetScale = Math.Clamp(
                camera.ViewportSize.Height * 0.85 / worldPlotRect.Height,
                0.05,
                camera.MaxScale);
            if (targetScale <= 0)
            {
                return null;
            }
            // Solves for the stretch that fits the plot width into 85% of the viewport width at
            // that scale. The minimum stretch is raised to at least 5.0909…
            return Elvoro.VisualCore.Charts.ChartStretchMath.FitWidthAtScale(
                camera.ViewportSize.Width * 0.85,
                targetScale,
                chromeX,
                span,
                Math.Max(minimumStretch, 5.090909090909091),
                maximumStretch);
        }

        /// <summary>
        /// Plot-point indices to focus for the given scene selection. Used by
        /// <see cref="ApplySceneFocus"/> to compute the focus rect. Returning an empty list
        /// clears focus. Indices that are out of range are ignored by the caller.
        /// </summary>
        protected virtual IReadOnlyList<int> FocusPointIndices(TVm vm, IReadOnlyList<Guid> sceneIds)
        {
            return [];
        }

        /// <summary>
        /// Resolves the host's requested focus scene ids to plot-point indices via
        /// <see cref="FocusPointIndices"/>, then marks those points and frames the union of
        /// their positions with rounded focus rings.
        /// </summary>
        protected sealed override void ApplySceneFocus(TVm vm)
        {
            // Panes whose view model is not ISceneFocusPane never request focus, so they always
            // end up on the clear path below.
            IReadOnlyList<Guid> focusSceneIds = vm is ISceneFocusPane focusPane
                ? focusPane.RequestedFocusSceneIds
                : [];
            IReadOnlyList<LineAreaChartGeometry.PointGeometry> points = Layout.Series.Count > 0
                ? Layout.Series[0].Points
                : [];

            List<ChartDatumKey> keys = [];
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            if (focusSceneIds.Count > 0 && points.Count > 0)
            {
                IReadOnlyList<int> indices = FocusPointIndices(vm, focusSceneIds);
                foreach (int i in indices)
                {
                    // The unsigned cast turns negative indices into huge values, so one comparison
                    // drops both negative and too-large indices.
                    if ((uint)i >= (uint)points.Count)
                    {
                        continue;
                    }
                    keys.Add(new ChartDatumKey(0, i));
                    minX = Math.Min(minX, points[i].WorldX);
                    maxX = Math.Max(maxX, points[i].WorldX);
                }
            }

            // Covers no requested scenes, no points, and indices that were all out of range. In
            // each case focus is cleared.
            if (keys.Count == 0)
            {
                MarkAndFrameSceneFocus([], default, FocusRingCornerRadius);
                return;
            }

            // Pad the horizontal span by the marker radius so the end caps don't clip
            // the first or last focused point.
            double pad = MarkerRadius + 8.0;
            // The focus rect covers the full plot height, so only its horizontal span depends on
            // the focused points.
            var plotRect = Layout.WorldPlotRect;
            Rect focusRect = new(
                minX - pad,
                plotRect.Top,
                maxX - minX + pad * 2.0,
                plotRect.Height);

            MarkAndFrameSceneFocus(keys, focusRect, FocusRingCornerRadius);
        }

        /// <summary>Toolkit-neutral hit test in world space. Hosts may override to customize tolerance.</summary>
        protected virtual ChartDatumKey? HitTest(double worldX, double worldY)
        {
            // With no series there is nothing to hit.
            if (Layout.Series.Count == 0)
            {
                return null;
            }
            IReadOnlyList<LineAreaChartGeometry.PointGeometry> points = Layout.Series[0].Points;
            int nearest = -1;
            // Hits count only within the marker radius plus 8 world units. Among candidates the
            // strictly closest wins, and on a tie the lower index wins.
            double best = MarkerRadius + 8.0;
            for (int i = 0; i < points.Count; i++)
            {
                LineAreaChartGeometry.PointGeometry p = points[i];
                double dx = p.WorldX - worldX;
                double dy = p.WorldY - worldY;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }
            return nearest >= 0 ? new ChartDatumKey(0, nearest) : null;
        }

        /// <summary>
        /// Marker tooltips update before the point hit test, so the tooltip still changes when the
        /// hovered point stays the same.
        /// </summary>
        private void HandleHover(double worldX, double worldY)
        {
            HandleMarkerHover(worldX, worldY);
            ChartDatumKey? key = HitTest(worldX, worldY);
            // Returns early when the key is unchanged, so the hover message and OnHoverActive fire
            // only when the hovered point changes.
            if (key == HoveredKey)
            {
                return;
            }
            if (key is null)
            {
                ClearHover();
                return;
            }
            HoveredKey = key;
            ContentVisual.Send(new ChartEffectsMsg("hover", HoverSpec, new[] { key.Value }));
            OnHoverActive(key.Value.Index, worldX, worldY);
        }

        /// <summary>
        /// Marker tooltip state is cleared on every call, even when no point is hovered.
        /// </summary>
        protected void ClearHover()
        {
            ClearMarkerHover();
            if (HoveredKey is null)
            {
                return;
            }
            HoveredKey = null;
            ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
            OnHoverInactive();
        }

        protected override void OnHoverExit() => ClearHover();

        /// <summary>
        /// Calls SetPinned only when a pin exists, so clearing an already empty pin sends no
        /// message and fires no hook.
        /// </summary>
        protected override void ClearCommittedInteraction()
        {
            if (PinnedIndex >= 0)
            {
                SetPinned(-1);
            }
        }

        /// <summary>
        /// Null means no marker tooltip is showing. It is compared before every update so the
        /// tooltip is only set when it changes.
        /// </summary>
        private int? _hoveredMarkerIndex;
        /// <summary>
        /// The point hit by the last accepted left press. It is -1 outside a press-to-click gesture
        /// and is consumed by HandleClick.
        /// </summary>
        private int _pressCandidateIndex = -1;

        private void HandleMarkerHover(double worldX, double worldY)
        {
            int? next = MarkerHitTest(worldX, worldY);
            if (next == _hoveredMarkerIndex)
            {
                return;
            }

            _hoveredMarkerIndex = next;
            // Clears the tooltip when no marker is under the pointer.
            ToolTip.SetTip(this, next is { } index ? Layout.Markers[index].Name : null);
        }

        private void ClearMarkerHover()
        {
            if (_hoveredMarkerIndex is null)
            {
                return;
            }

            _hoveredMarkerIndex = null;
            ToolTip.SetTip(this, null);
        }

        private int? MarkerHitTest(double worldX, double worldY)
        {
            // The radius below is in screen pixels and is divided by scale, so a camera with no
            // positive scale cannot be used.
            if (Layout.Markers.Count == 0 || Camera is not { Scale: > 0 } camera)
            {
                return null;
            }

            var plotRect = Layout.WorldPlotRect;
            // Markers are hit-tested as badges on a fixed row 16 units below the plot top. The
            // distance test uses that row's Y for every marker.
            double worldY2 = plotRect.Top + 16.0;
            double badgePadding = 4.0;
            double maxBadgeRadiusPx = 12.0;
            double minimumBadgeScreenRadius = 9.0;
            double clampedBadgeRadiusPx = ChartSpacing.ClampedBadgeScreenRadius(
                minimumBadgeScreenRadius,
                badgePadding,
                maxBadgeRadiusPx,
                camera.Scale);
            // Converts the badge radius plus an 8 px margin from screen pixels to world units.
            // Example: (12 + 8) / 2.0 scale = 10 world units.
            double best = (clampedBadgeRadiusPx + 8.0) / camera.Scale;
            int? nearest = null;

            for (int i = 0; i < Layout.Markers.Count; i++)
            {
                double dx = Layout.Markers[i].WorldX - worldX;
                double dy = worldY2 - worldY;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }

            return nearest;
        }

        /// <summary>Subclass hook fired when a hover activates; the tooltip thunk seeds off this.</summary>
        protected virtual void OnHoverActive(int index, double worldX, double worldY)
        {
        }

        /// <summary>Subclass hook fired when the hover clears; the tooltip thunk hides.</summary>
        protected virtual void OnHoverInactive()
        {
        }

        protected sealed override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY)
        {
            // Returning false leaves the press to the base handling, for example panning, when
            // pinning is off or no point was hit.
            if (PinSpec is null)
            {
                return false;
            }
            ChartDatumKey? key = HitTest(worldX, worldY);
            if (key is not { } nonNullKey)
            {
                return false;
            }
            _pressCandidateIndex = nonNullKey.Index;
            // Arms the content layer's drag policy so a sub-slop tap fires Click and a
            // drift past slop promotes the same gesture to a pan.
            ContentLayer.ArmClick(worldX, worldY, ClickSlopWorldPx);
            return true;
        }

        private void HandleClick()
        {
            if (_pressCandidateIndex < 0)
            {
                return;
            }
            // Clicking the point that is already pinned unpins it. Clicking any other point moves
            // the pin there.
            int nextPin = _pressCandidateIndex == PinnedIndex ? -1 : _pressCandidateIndex;
            // Cleared before SetPinned so that a Click without a fresh press does nothing.
            _pressCandidateIndex = -1;
            SetPinned(nextPin);
        }

        protected void SetPinned(int index)
        {
            PinnedIndex = index;
            ItemEffectSpec? spec = PinSpec;
            // A pin visual is sent only when pinning is enabled and the index is set. Any other
            // case sends the clear message, but the hook still fires.
            if (spec is not null && index >= 0)
            {
                ContentVisual.Send(new ChartEffectsMsg("pin", spec, new[] { new ChartDatumKey(0, index) }));
            }
            else
            {
                ContentVisual.Send(new ChartEffectsMsg("pin", null, null));
            }
            OnSelectionCommitted(index);
        }

        /// <summary>Subclass hook fired when a pin commits; -1 means cleared. Not fired by hover.</summary>
        protected virtual void OnSelectionCommitted(int index)
        {
        }

        /// <summary>
        /// Re-emits the pinned point's world position so the tooltip thunk
        /// follows it across a relayout that preserves the pin.
        /// </summary>
        protected void RefreshPinPosition()
        {
            if (PinnedIndex < 0 || Layout.Series.Count == 0)
            {
                return;
            }
            IReadOnlyList<LineAreaChartGeometry.PointGeometry> points = Layout.Series[0].Points;
            // The pin can refer to an index past the new point count after a relayout. In that
            // case no position is reported.
            if (PinnedIndex >= points.Count)
            {
                return;
            }
            LineAreaChartGeometry.PointGeometry point = points[PinnedIndex];
            ReportHoverPosition(point.WorldX, point.WorldY);
        }

        /// <summary>
        /// Hover draws a thin white outline, 2.0 wide, with no glow.
        /// </summary>
        private static readonly ItemEffectSpec DefaultHoverSpec = new(
            1.0,
            1.0,
            null,
            RgbaColorAdapter.ToRgbaColor(Colors.White),
            null,
            2.0,
            FocusRingCornerRadius,
            null,
            0.0,
            0.0,
            0,
            true);

        /// <summary>
        /// Pin draws a thicker white outline, 3.0 wide, plus a translucent white glow, so it stands
        /// out from hover.
        /// </summary>
        private static readonly ItemEffectSpec DefaultPinSpec = new(
            1.0,
            1.0,
            null,
            RgbaColorAdapter.ToRgbaColor(Colors.White),
            null,
            3.0,
            FocusRingCornerRadius,
            RgbaColorAdapter.ToRgbaColor(Color.FromArgb(140, 255, 255, 255)),
            6.0,
            2.0,
            0,
            true);

        /// <summary>
        /// Pointer entry moves keyboard focus to the content layer so arrow keys reach OnKeyDown
        /// without a click first.
        /// </summary>
        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            if (EnableKeyboardSelection)
            {
                ContentLayer.Focus(NavigationMethod.Pointer);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Keys are ignored when an earlier handler already took the event or there are no
            // points. Base handling still runs afterwards.
            if (EnableKeyboardSelection && !e.Handled)
            {
                int count = Layout.Series.Count > 0 ? Layout.Series[0].Points.Count : 0;
                if (count > 0)
                {
                    switch (e.Key)
                    {
                        case Key.Escape:
                            SetPinned(-1);
                            e.Handled = true;
                            break;
                        case Key.Left:
                        case Key.Up:
                            // Starting from no pin (-1), Previous goes to the last point and Next
                            // goes to the first.
                            e.Handled = TrySetKeyboardPin(
                                SequentialNav.Previous(PinnedIndex, count, KeyboardSelectionSkipIndices));
                            break;
                        case Key.Right:
                        case Key.Down:
                            e.Handled = TrySetKeyboardPin(
                                SequentialNav.Next(PinnedIndex, count, KeyboardSelectionSkipIndices));
                            break;
                    }
                }
            }
            base.OnKeyDown(e);
        }

        private bool TrySetKeyboardPin(int index)
        {
            // -1 means every point is in the skip set. The key is then left unhandled and the pin
            // does not change.
            if (index < 0)
            {
                return false;
            }
            SetPinned(index);
            return true;
        }
    }

    internal static class SequentialNav
    {
        /// <summary>
        /// Wraps around: from 0 or from -1 it goes to count - 1.
        /// </summary>
        public static int Previous(int current, int count) => current > 0 ? current - 1 : count - 1;

        public static int Previous(int current, int count, IReadOnlySet<int>? skipIndices) => Step(current, count, skipIndices, Previous);

        /// <summary>
        /// Wraps around: from the last index it goes to 0. From -1 it also goes to 0.
        /// </summary>
        public static int Next(int current, int count) => current < count - 1 ? current + 1 : 0;

        public static int Next(int current, int count, IReadOnlySet<int>? skipIndices) => Step(current, count, skipIndices, Next);

        private static int Step(int current, int count, IReadOnlySet<int>? skipIndices, Func<int, int, int> advance)
        {
            if (count <= 0)
            {
                return -1;
            }
            int candidate = current;
            // Makes at most count attempts, so a skip set covering every index ends with -1
            // instead of looping forever.
            for (int attempts = 0; attempts < count; attempts++)
            {
                candidate = advance(candidate, count);
                // A null skip set makes the test succeed at once, so the first step is always
                // taken.
                if (skipIndices?.Contains(candidate) != true)
                {
                    return candidate;
                }
            }
            return -1;
        }
    }
}
