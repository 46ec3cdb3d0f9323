using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.Rendering.Canvas.Composition.Support;
using GeometryRect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Analytics.Canvas
{
    /// <summary>
    /// Shared fit and pointer-guide mechanics for the usage trend charts: a vertical guide with a
    /// tooltip that follows the nearest point, a fit that frames the valued points, and date labels
    /// for the X axis.
    /// </summary>
    public abstract class UsageTrendChartPaneControl<TVm> : ChartPaneControl<TVm>
        where TVm : class, ICanvasPaneViewModel
    {
        /// <summary>Terse date format used for the X-axis labels when the first and last dates share a year.</summary>
        private const string ShortDateFormat = "MMM d";

        /// <summary>Dated format used for the X-axis labels when the first and last years differ.</summary>
        private const string DatedWithYearFormat = "MMM d, yyyy";

        /// <summary>Fit rect the trend frame animates to once pending fit/relayout work settles.</summary>
        private Rect _fitRect;

        /// <summary>Index of the point currently shown by the pointer guide; -1 when no guide is shown.</summary>
        private int _guideIndex;

        private protected LineAreaChartGeometry.Layout Layout;

        /// <summary>
        /// Every usage trend draws on its own interactive line/area chart, so the pointer guide can
        /// follow the nearest point.
        /// </summary>
        protected UsageTrendChartPaneControl()
            : base(() => new LineAreaChart(), true)
        {
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // The layout depends on the control size, so the batch is rebuilt on every resize once
            // a view model is attached.
            if (PaneViewModel is { } viewModel)
            {
                BuildBatch(viewModel);
            }
        }

        protected void FrameTrend()
        {
            // The guide is cleared before fitting so it does not stay at a point position that the
            // new layout moves.
            ClearTrendGuide();
            _fitRect = TrendFitRect(Layout);
            // The camera move waits for pending fit and relayout work. _fitRect is read when the
            // deferred call runs, so the latest FrameTrend wins.
            RequestDeferredFit(AnimateToFitRect);
        }

        private void OnGuidePointerMoved(object? sender, PointerEventArgs e)
        {
            if (Camera is null || PaneViewModel is not { } viewModel || Layout.Series.Count == 0)
            {
                ClearTrendGuide();
                return;
            }

            var points = Layout.Series[0].Points;
            if (points.Count == 0)
            {
                ClearTrendGuide();
                return;
            }

            Point world = Camera.ScreenToWorld(e.GetPosition(ContentLayer));
            double guideTop = Layout.WorldPlotRect.Top;
            // The guide stops 78.2 units above the plot bottom. Pointers below that line clear the
            // guide.
            double guideBottom = Layout.WorldPlotRect.Bottom - 78.2;
            double guideLeft = points[0].WorldX;
            double guideRight = points[^1].WorldX;
            bool outsideVertical = world.Y < guideTop || world.Y > guideBottom;
            // With several points the guide is limited to the span between the first and last
            // point. A single point has no span, so the whole plot width is used.
            bool outsideHorizontal = points.Count > 1
                ? world.X < guideLeft || world.X > guideRight
                : world.X < Layout.WorldPlotRect.Left || world.X > Layout.WorldPlotRect.Right;
            if (outsideVertical || outsideHorizontal)
            {
                ClearTrendGuide();
                return;
            }

            // The nearest point is chosen by horizontal distance only. On a tie the lower index
            // wins.
            int bestIndex = 0;
            double bestDistance = Math.Abs(points[0].WorldX - world.X);
            for (int i = 1; i < points.Count; i++)
            {
                double distance = Math.Abs(points[i].WorldX - world.X);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            // The guide and tooltip are refreshed only when the nearest point changes.
            if (_guideIndex == bestIndex)
            {
                return;
            }
            _guideIndex = bestIndex;
            ShowLiveVerticalGuide(points[bestIndex].WorldX, guideTop, guideBottom);
            ToolTip.SetTip(this, BuildGuideLabel(viewModel, bestIndex));
        }

        private void OnGuidePointerExited(object? sender, PointerEventArgs e)
        {
            ClearTrendGuide();
        }

        private void ClearTrendGuide()
        {
            _guideIndex = -1;
            ClearLiveVerticalGuide();
            ToolTip.SetTip(this, null);
        }

        private void AnimateToFitRect()
        {
            // The deferred fit may run before the viewport has a size. It skips instead of
            // animating to a degenerate view.
            if (Camera is not { } camera || camera.ViewportSize is { Width: <= 0 } or { Height: <= 0 })
            {
                return;
            }

            if (_fitRect.Width <= 0 || _fitRect.Height <= 0)
            {
                return;
            }

            // Frames the rect with a factor of 0.98.
            camera.AnimateToBounds(_fitRect, 0.98);
        }

        /// <summary>
        /// Maps the raw fit ratio computed by <see cref="FitXStretch"/> to the stretch the
        /// subclass applies.
        /// </summary>
        protected abstract double ResolveXStretch(double ratio);

        /// <summary>
        /// Tooltip text for the guide at <paramref name="index"/>, shown while the pointer sits
        /// inside the plot.
        /// </summary>
        protected abstract string BuildGuideLabel(TVm viewModel, int index);

        /// <summary>
        /// Stretch ratio that fits the point span into the viewport-proportioned plot width,
        /// passed through <see cref="ResolveXStretch"/>.
        /// </summary>
        protected double FitXStretch(int pointCount)
        {
            // With zero or one point there is no span, so the ratio is 1.0 and ResolveXStretch is
            // not called.
            if (pointCount <= 1)
            {
                return 1.0;
            }

            double span = (pointCount - 1) * 22.0;
            double viewportHeightToWidth = 338.2;
            // The width is normalized to a fixed height of 338.2. Example: a 900 × 450 control
            // gives 900 × 338.2 / 450 ≈ 676.4. When the height is 1 or less, the raw width is
            // used.
            double viewportWidth = Bounds.Height > 1
                ? Bounds.Width * viewportHeightToWidth / Bounds.Height
                : Bounds.Width;
            // Example: 676.4 − 72 = 604.4. For 11 points the ratio is 604.4 / 220 ≈ 2.75.
            double chromeX = viewportWidth - 56.0 - 16.0;
            return ResolveXStretch(chromeX / span);
        }

        /// <summary>
        /// World-space rect spanning the plot width, from just above the highest valued point down
        /// to the bottom of the plot; falls back to the whole plot when that would be too flat.
        /// </summary>
        private static Rect TrendFitRect(LineAreaChartGeometry.Layout layout)
        {
            GeometryRect plotRect = layout.WorldPlotRect;
            double top = plotRect.Bottom;
            for (int s = 0; s < layout.Series.Count; s++)
            {
                IReadOnlyList<LineAreaChartGeometry.PointGeometry> points = layout.Series[s].Points;
                for (int i = 0; i < points.Count; i++)
                {
                    // Points without a value are left out, so they cannot pull the top of the fit
                    // upward.
                    if (points[i].HasValue)
                    {
                        // Each valued point lifts the top to 4 units above the point, capped at
                        // the plot top.
                        top = Math.Max(plotRect.Top, Math.Min(top, points[i].WorldY - 4.0));
                    }
                }
            }
            // When the valued points leave a band less than 1 unit tall, or there are none, the
            // whole plot height is used.
            if (top >= plotRect.Bottom - 1)
            {
                top = plotRect.Top;
            }
            return new Rect(plotRect.Left, top, plotRect.Width, plotRect.Bottom - top);
        }

        /// <summary>
        /// Builds the X-axis labels for a trend: the first and last dates plus up to five evenly
        /// spaced interior dates.
        /// </summary>
        protected static IReadOnlyList<LineXAxisLabelSpec> BuildDateLabels(int count, Func<int, DateOnly> dateAt)
        {
            if (count == 0)
            {
                return null;
            }

            // The year is shown only when the first and last dates fall in different years. Labels
            // use the current culture.
            var dateFormat = dateAt(0).Year == dateAt(count - 1).Year ? ShortDateFormat : DatedWithYearFormat;
            if (count == 1)
            {
                return [new LineXAxisLabelSpec(0, dateAt(0).ToString(dateFormat, CultureInfo.CurrentCulture))];
            }

            var labels = new List<LineXAxisLabelSpec>
            {
                new(0, dateAt(0).ToString(dateFormat, CultureInfo.CurrentCulture)),
            };

            for (int step = 1; step <= 5; step++)
            {
                // Interior labels sit near multiples of one sixth of the range. Example: count 13
                // gives indices 2, 4, 6, 8, 10. Integer division can repeat or hit an end, and end
                // indices are skipped because they are added separately.
                int index = (count - 1) * step / 6;
                if (index <= 0 || index >= count - 1)
                {
                    continue;
                }
                labels.Add(new LineXAxisLabelSpec(index, dateAt(index).ToString(dateFormat, CultureInfo.CurrentCulture)));
            }

            labels.Add(new LineXAxisLabelSpec(count - 1, dateAt(count - 1).ToString(dateFormat, CultureInfo.CurrentCulture)));
            return labels;
        }
    }
}
