/*
 * Holds the X and Y axis scales, Y tick values and labels, and draws axis lines, Y ticks,
 * gridlines, an optional zero line and X category labels on a Skia canvas. Subclasses call a
 * Configure method for each axis before drawing. Those calls replace the scales and precompute Y
 * tick labels, which DrawAxes then reads every frame. All geometry is computed in world
 * coordinates and converted with WorldToScreen, while tick lengths are applied in screen units.
 * Paints are reused across frames, recoloured on each draw from the overridable colour properties,
 * and released in DisposeLeafResources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Charts;
using Elvoro.VisualCore.Geometry;
using SkiaSharp;


namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;


/// <summary>
/// Cartesian chart camera, axis scales, gridlines and ticks.
/// </summary>
public abstract class CartesianChartBase
	: ChartFrameModelBase
	{
	
	//===========================================================
	// COLORS
	
	protected virtual SKColor AxisColor		=> ThemedAxisColor;
	protected virtual SKColor GridColor		=> ThemedGridColor;
	protected virtual SKColor ZeroLineColor	=> ThemedZeroLineColor;
	protected virtual SKColor LabelColor	=> ThemedLabelColor;
	
	/// <summary>
	/// Used for Y tick labels only; X category labels use a fixed size of 11.
	/// </summary>
	protected virtual double  AxisTickLabelFontSize => 11;
	
	/// <summary>
	/// Labels are rotated only when this is true and NeedsAngle, given MaximumCategoryLabelWidth,
	/// reports that labels overflow their band.
	/// </summary>
	protected virtual bool    AngleCategoryLabels => false;
	protected virtual double  MaximumCategoryLabelWidth => 0;
	protected virtual bool    ShowCategoryLabels => true;
	
	//===========================================================
	// STATE
	
	protected IAxisScale XScale { get; private set; } = new ContinuousScale(0, 1);
	/// <summary>
	/// Both scales start as continuous 0..1 and both label lists start empty, so drawing before any
	/// Configure call draws axis lines but no ticks or category labels.
	/// </summary>
	protected IAxisScale YScale { get; private set; } = new ContinuousScale(0, 1);
	protected IReadOnlyList<string> XCategoryLabels { get; private set; } = Array.Empty<string>();
	protected IReadOnlyList<string> YCategoryLabels { get; private set; } = Array.Empty<string>();
	
	/// <summary>
	/// Stroke paints have antialiasing off. Their Color is assigned on every DrawAxes call rather
	/// than here.
	/// </summary>
	private readonly SKPaint _axisPaint =
		new()
			{
			IsAntialias = false,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1
			};
	
	private readonly SKPaint _gridPaint =
		new()
			{
			IsAntialias = false,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1
			};
	
	private readonly SKPaint _tickLabelPaint = new() { IsAntialias = true };
	
	private readonly SKPaint _zeroPaint =
		new()
			{
			IsAntialias = false,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1
			};

	/// <summary>
	/// The default format gives 3 as "3" and 2.5 as "2.5". A formatter passed to
	/// ConfigureContinuousYAxis replaces it for later calls as well.
	/// </summary>
	private Func<double, string> _formatYTick = value => value.ToString("0.#", CultureInfo.InvariantCulture);
	private string[] _yTickLabels = Array.Empty<string>();
	private IReadOnlyList<double> _yTickValues = Array.Empty<double>();
	/// <summary>
	/// When this is null, no zero line is drawn.
	/// </summary>
	private double? _yZeroLine;

	//===========================================================
	// SCALE CONFIGURATION HELPERS
	
	protected void ConfigureCategoricalXAxis(IReadOnlyList<string> categoryLabels)
		{
		// The label list is kept as given, and its Count fixes the number of category slots.
		XScale = new CategoricalScale(categoryLabels.Count);
		XCategoryLabels = categoryLabels;
		}
	
	protected void ConfigureContinuousXAxis(int pointCount)
		{
		// For pointCount 5 the domain is 0..4, so point indices map directly onto it. A count of 0
		// or 1 gives 0..0. Clearing the labels makes DrawCategoricalXAxisLabels draw nothing.
		XScale = new ContinuousScale(0, Math.Max(0, pointCount - 1));
		XCategoryLabels = Array.Empty<string>();
		}
	
	protected void ConfigureCategoricalYAxis(IReadOnlyList<string> categoryLabels)
		{
		YScale = new CategoricalScale(categoryLabels.Count);
		YCategoryLabels = categoryLabels;
		}
	
	protected void ConfigureContinuousYAxis(
		ChartRangeFold.AxisDomain domain,
		Func<double, string>? formatTick = null,
		bool integerUnits = false)
		{
		// Five is the requested tick count. The scale uses the rounded NiceMin and NiceMax, not
		// the raw domain, so the top and bottom ticks meet the plot edges.
		var tickResult = NiceNumberTicks.Compute(domain.Min, domain.Max, 5, integerUnits);
		
		YScale = new ContinuousScale(tickResult.NiceMin, tickResult.NiceMax);
		_yZeroLine = domain.ZeroLine;
		
		// A null argument keeps whatever formatter was set before, not the default.
		if (formatTick is not null)
			{
			_formatYTick = formatTick;
			}
		
		// Labels are formatted once here instead of on every frame. Index i in _yTickLabels
		// matches index i in _yTickValues, and DrawAxes relies on that match.
		var ticks = tickResult.Values();
		var labels = new string[ticks.Count];
		
		for (int i = 0; i < ticks.Count; i++)
			{
			labels[i] = _formatYTick(ticks[i]);
			}
		
		_yTickValues = ticks;
		_yTickLabels = labels;
		}

	
	//===========================================================
	// DRAWING HELPERS
	
	protected void DrawAxes(SKCanvas canvas, Rect worldPlotRect, bool drawGridRules = true)
		{
		// Colours are reapplied on each call so that overridden or themed colours take effect
		// without rebuilding the paints.
		_axisPaint.Color = AxisColor;
		_gridPaint.Color = GridColor;
		_zeroPaint.Color = ZeroLineColor;
		_tickLabelPaint.Color = LabelColor;
		
		// Axes
		
		int left = worldPlotRect.Left;
		int top = worldPlotRect.Top;
		
		int right = worldPlotRect.Right;
		int bottom = worldPlotRect.Bottom;
		
		// Y axis line
		
		DrawWorldLine(canvas, left, top, left, bottom, _axisPaint);
		
		// X axis line
		DrawWorldLine(canvas, left, bottom, right, bottom, _axisPaint);
		
		//===========================================================
		// Y ticks and grid
		
		var yValues = _yTickValues;
		
		// For each tick this draws a 4-pixel screen-space mark left of the axis, an optional
		// gridline across the plot, and a right-aligned label.
		for (int i = 0; i < yValues.Count; i++)
			{
			double value = yValues[i];
			double worldY = ValueToWorldY(value, top, bottom);
			
			var screen = WorldToScreenPoint(left, worldY);
			canvas.DrawLine(new SKPoint(screen.X - 4, screen.Y), screen, _axisPaint);

			// A tick within 1 world unit of the bottom, such as one at NiceMin, gets no gridline,
			// because the X axis line already sits there.
			if (drawGridRules && worldY < bottom - 1)
				{
				var end = WorldToScreenPoint(right, worldY);
				canvas.DrawLine(screen, end, _gridPaint);
				}
			
			// The label's right edge sits 4 units for the tick plus 3 units of gap left of the
			// axis. The 0.35 factor (3.85 for size 11) moves the baseline down so the text sits
			// roughly level with the tick.
			float labelX = (float)(left - 4 - 3);
			float labelY = (float)(worldY + AxisTickLabelFontSize * 0.35);
			
			DrawLabel(canvas, _yTickLabels[i],
				labelX, labelY, (float)AxisTickLabelFontSize,
				_tickLabelPaint, SKTextAlign.Right);
			}
		
		if (_yZeroLine is double zeroValue)
			{
			double worldY = ValueToWorldY(zeroValue, top, bottom);
			
			// The zero line is drawn only when it falls inside the plot, allowing 1 unit of slack
			// at each edge.
			if (worldY >= top - 1 && worldY <= bottom + 1)
				{
				DrawWorldLine(canvas, left, worldY, right, worldY, _zeroPaint);
				}
			}
		
		//===========================================================
		// X labels

		DrawCategoricalXAxisLabels(canvas, worldPlotRect);
		}
	
	/// <summary>Draws category tick labels for the configured categorical X scale.</summary>
	protected void DrawCategoricalXAxisLabels(SKCanvas canvas, Rect worldPlotRect)
		{
		_tickLabelPaint.Color = LabelColor;
		
		int categoryCount = XCategoryLabels.Count;

		if (!ShowCategoryLabels || categoryCount == 0)
			{
			return;
			}

		int left = worldPlotRect.Left;
		int right = worldPlotRect.Right;
		int bottom = worldPlotRect.Bottom;

		double plotWidth = right - left;
		// Integer truncation applies here, for example 300 / 7 gives 42.
		int bandWidth = (int)(plotWidth / categoryCount);

		bool angleLabels = AngleCategoryLabels
		                   && CategoryLabelLayoutMath.NeedsAngle(MaximumCategoryLabelWidth, bandWidth, 4d);
		
		int stride = CategoryLabelStride(plotWidth, categoryCount, angleLabels);
		
		for (int i = 0; i < categoryCount; i += 1)
			{
			// Every stride-th label is drawn, and the last one always is. With 11 categories and
			// stride 3, indices 0, 3, 6, 9 and 10 are drawn.
			if (i % stride != 0 && i != categoryCount - 1)
				{
				continue;
				}
			
			double worldX = left + XScale.ToFraction(i) * plotWidth;
			// The label baseline sits below the plot by 4 for the tick, 11 for the font size and 2
			// for the gap.
			double worldY = bottom + 4 + 11 + 2;
			
			if (angleLabels)
				{
				DrawAngledCategoryLabel(canvas, XCategoryLabels[i], worldX, worldY);
				}
			else
				{
				DrawLabel(canvas, XCategoryLabels[i],
					(float)worldX, (float)worldY,
					11, _tickLabelPaint,
					SKTextAlign.Center);
				}
			}
		}
	
	/// <summary>Tick stride that keeps horizontal category labels a minimum screen distance apart.</summary>
	private int CategoryLabelStride(double plotWidthWorld, int categoryCount, bool angled)
		{
		const double minSpacingScreenPixels = 46;
		
		// Angled labels are never thinned out.
		if (categoryCount <= 1 || angled)
			{
			return 1;
			}
		
		double worldPerCategory = plotWidthWorld / categoryCount;
		
		// Example: 600 world units over 20 categories with Camera.Scale 1 gives 30 screen pixels
		// each, and ceil(46 / 30) gives a stride of 2. The 0.01 floor avoids dividing by zero when
		// the scale is 0.
		double screenPerCategory = Math.Max(
			0.01,
			worldPerCategory * Camera.Scale);
		
		return Math.Max(1, (int)Math.Ceiling(minSpacingScreenPixels / screenPerCategory));
		}

	private void DrawAngledCategoryLabel(SKCanvas canvas, string label, double worldX, double worldY)
		{
		// Drawing happens in screen space, so the font size is multiplied by Camera.Scale here.
		// Save and RestoreToCount undo the -45° rotation around the anchor.
		var anchor = WorldToScreen(new PointD(worldX, worldY));
		int restoreCount = canvas.Save();
		
		canvas.RotateDegrees(-45f, anchor.X, anchor.Y);
		DrawLabel(canvas, label, anchor.X, anchor.Y, (float)(11 * Camera.Scale), _tickLabelPaint, SKTextAlign.Right, true);
		canvas.RestoreToCount(restoreCount);
		}

	/// <summary>Maps a data value to world Y (bottom origin orientation).</summary>
	protected virtual double ValueToWorldY(double value, double plotTop, double plotBottom)
		{
		// Y is flipped: fraction 0 maps to the bottom. With top 0, bottom 200 and fraction 0.25,
		// the result is 150.
		return plotBottom - YScale.ToFraction(value) * (plotBottom - plotTop);
		}
	
	/// <summary>Category center in world X along the configured categorical X scale.</summary>
	protected double CategoryToWorldX(double categoryIndex, double plotLeft, double plotRight)
		{
		return plotLeft + XScale.ToFraction(categoryIndex) * (plotRight - plotLeft);
		}
	
	/// <summary>Category band half-width along the configured categorical X scale.</summary>
	protected double CategoryBandHalfWidth(double plotLeft, double plotRight)
		{
		return XScale.BandHalfWidthFraction * (plotRight - plotLeft);
		}
	
	/// <summary>Category center in world Y along the configured categorical Y scale.</summary>
	protected double CategoryToWorldY(double categoryIndex, double plotTop, double plotBottom)
		{
		// Unlike ValueToWorldY, category fractions run from the top down, so index 0 sits nearest
		// the top.
		return plotTop + YScale.ToFraction(categoryIndex) * (plotBottom - plotTop);
		}
	
	/// <summary>Category band half-height along the configured categorical Y scale.</summary>
	protected double CategoryBandHalfWidthY(double plotTop, double plotBottom)
		{
		return YScale.BandHalfWidthFraction * (plotBottom - plotTop);
		}

	private SKPoint WorldToScreenPoint(double worldX, double worldY)
		{
		return WorldToScreen(new PointD(worldX, worldY));
		}

	private void DrawWorldLine(SKCanvas canvas, double x0, double y0, double x1, double y1, SKPaint paint)
		{
		canvas.DrawLine(
			WorldToScreenPoint(x0, y0),
			WorldToScreenPoint(x1, y1),
			paint);
		}
	
	/// <summary>
	/// Every point of a series gets key (seriesOrdinal, pointIndex).
	/// </summary>
	public static IReadOnlyList<ChartDatumKey> ExpandSeries(int seriesOrdinal, int pointCount)
		{
		// A negative count yields an empty array.
		var ids = new ChartDatumKey[Math.Max(0, pointCount)];
		
		for (int i = 0; i < ids.Length; i++)
			{
			ids[i] = new ChartDatumKey(seriesOrdinal, i);
			}
		
		return ids;
		}
	
	/// <summary>
	/// Empty by default; subclasses override them to draw on top of the plot.
	/// </summary>
	protected virtual void DrawMarkers(SKCanvas canvas, Rect worldPlotRect) {}
	protected virtual void DrawCrosshair(SKCanvas canvas, Rect worldPlotRect) {}
	
	/// <summary>
	/// Row rank for each distinct depth, deepest first.
	/// </summary>
	protected static Dictionary<int, int> XAxisDepthRowRanks(
		IReadOnlyList<LineXAxisSpanSpec> groups)
		{
		// Depths 1, 3, 3, 2 become distinct values 3, 2, 1 in descending order, giving the map
		// {3:0, 2:1, 1:2}.
		return groups
			.Select(group => group.Depth)
			.Distinct()
			.OrderByDescending(depth => depth)
			.Select((depth, rank) => (Depth: depth, Rank: rank))
			.ToDictionary(pair => pair.Depth, pair => pair.Rank);
		}
	
	protected sealed override void DisposeLeafResources()
		{
		// This method is sealed, so subclasses release their own resources in
		// DisposeCartesianResources, which runs after the paints are disposed.
		_axisPaint.Dispose();
		_gridPaint.Dispose();
		_tickLabelPaint.Dispose();
		_zeroPaint.Dispose();
		DisposeCartesianResources();
		}

	protected virtual void DisposeCartesianResources()
		{
		}
	}

/// <summary>
/// Snaps the named effect channel onto the given chart items; a null spec or null ids clears the
/// channel.
/// </summary>
public sealed record ChartEffectsMsg(
	string Channel,
	ItemEffectSpec? Spec,
	IReadOnlyList<ChartDatumKey>? Ids = null);
