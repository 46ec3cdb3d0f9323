/*
 * Draws a row-by-column matrix of cells with column headers, row labels, optional row swatches,
 * row-label link pairs and a corner caption, all placed in world coordinates by GridChartGeometry.
 * A GridBatchMsg goes to Rebuild, which flattens the laid-out cells into a row-major array,
 * pre-fits header and label text and invalidates the raster cache. RenderContent draws the
 * caption, headers and row labels, then has the StaticRasterCache blit or re-record the cell fills
 * through RecordVisibleCellFills, then overlays cell text and effect rings for the visible row and
 * column range. The binary searches in FindRowRange and FindColumnRange require headers and row
 * labels to be stored in increasing world position. A ResetMsg clears all of this state, while a
 * palette change only drops the cached raster.
 */
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;

/// <summary>
/// A matrix of cells with row and column labels. A batch re-rasterises the cell matrix once into a
/// <see cref="StaticRasterCache"/>; pan/zoom is a blit plus the column headers, row labels and
/// cell text, culled to the viewport.
/// </summary>
public sealed class GridChart : CartesianChartBase
{
   /// <summary>
   /// Created once in the constructor, so each frame passes the same delegate to _cellFills.Draw
   /// instead of converting the method group again.
   /// </summary>
   private readonly Action<SKCanvas, Rect> _recordCellFills;

   /// <summary>
   /// Holds the rasterised cell fills; it is invalidated on every batch, reset, palette change and
   /// dispose.
   /// </summary>
   private readonly StaticRasterCache _cellFills = new();
   private readonly SKPaint _cellPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
   /// <summary>
   /// Row-major, with the slot for row r and column c at r * columnCount + c. Slots the layout
   /// never fills stay default, and default(CachedCell) has Populated false, which is how gaps are
   /// skipped.
   /// </summary>
   private CachedCell[] _cellGrid = [];
   private readonly SKPaint _cellTextPaint = new() { IsAntialias = true };
   private readonly List<CachedHeader> _columnHeaders = [];
   private string? _cornerCaption;
   private Rect? _cornerCaptionRect;
   private double _cornerCaptionFontSize = 9.5;
   private readonly SKPaint _headerPaint = new() { IsAntialias = true };
   private double _headerFontSize = 9.5;
   private double _headerLineHeight = 12;
   /// <summary>
   /// -1 means no link is hovered; ordinal 0 underlines the pair's source text and ordinal 1 its
   /// target text.
   /// </summary>
   private int _hoveredLinkRow = -1;
   private int _hoveredLinkOrdinal = -1;
   /// <summary>
   /// RenderContent draws nothing until the first batch arrives.
   /// </summary>
   private bool _hasBatch;
   private readonly SKPaint _rowLabelPaint = new() { IsAntialias = true };
   /// <summary>
   /// Reused every frame and refilled by Effects.IdsOn; a row label is underlined when its key
   /// (Series: r, Index: -1) is present.
   /// </summary>
   private readonly List<ChartDatumKey> _rowLabelHoverBuffer = [];
   private readonly SKPaint _rowLabelHoverUnderlinePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
   private readonly List<CachedRowLabel> _rowLabels = [];
   /// <summary>
   /// Indexed by row, with null where a row has no link pair.
   /// </summary>
   private GridRowLabelLinkPairSpec?[] _rowLabelLinkPairs = [];
   private readonly SKPaint _rowSwatchPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
   private Rect _worldPlotRect;

   public GridChart()
   {
      _recordCellFills = RecordVisibleCellFills;
   }

   /// <summary>The number of populated, visible cells visited by the latest render.</summary>
   public int LastRenderDrawnCellCount { get; private set; }

   /// <summary>
   /// Counts every slot, populated or not, so it equals rows times columns.
   /// </summary>
   public override int ItemCount => _cellGrid.Length;

   /// <summary>
   /// Returns true when the message was consumed, false so the base class can handle others.
   /// </summary>
   protected override bool HandleCore(object message)
   {
      if (message is GridBatchMsg batch)
      {
         Rebuild(batch);
         return true;
      }

      if (message is GridRowLabelLinkHoverMsg hover)
      {
         _hoveredLinkRow = hover.Row;
         _hoveredLinkOrdinal = hover.LinkOrdinal;
         return true;
      }

      // Clearing _hasBatch as well makes rendering stop entirely until the next batch.
      if (message is ResetMsg)
      {
         _cellGrid = [];
         _columnHeaders.Clear();
         _rowLabels.Clear();
         _rowLabelLinkPairs = [];
         _hoveredLinkRow = -1;
         _hoveredLinkOrdinal = -1;
         _cornerCaptionRect = null;
         _cornerCaption = null;
         _worldPlotRect = default;
         _cellFills.Invalidate();
         _hasBatch = false;
         return true;
      }

      return false;
   }

   protected override void OnPaletteChanged()
   {
      _cellFills.Invalidate();
   }

   private void Rebuild(GridBatchMsg batch)
   {
      var layout = GridChartGeometry.Compute(batch.RowLabels, batch.ColumnLabels, batch.Cells, batch.HeaderCaption, batch.Metrics);
      ConfigureCategoricalXAxis(batch.ColumnLabels);
      ConfigureCategoricalYAxis(batch.RowLabels);
      _worldPlotRect = layout.WorldPlotRect;
      int rowCount = batch.RowLabels.Count;
      int colCount = batch.ColumnLabels.Count;
      // Either dimension being zero gives an empty grid, which the render and record passes then
      // skip through their zero-count checks.
      _cellGrid = rowCount > 0 && colCount > 0 ? new CachedCell[rowCount * colCount] : [];
      foreach (var cell in layout.Cells)
      {
         int series = cell.Key.Series;
         int index = cell.Key.Index;
         // The unsigned casts reject negative and too-large keys in one comparison each, since -1
         // becomes a huge uint.
         if ((uint)series < (uint)rowCount && (uint)index < (uint)colCount)
         {
            // Series is the row and Index the column; with 3 columns, key (2, 1) lands in slot 2 *
            // 3 + 1 = 7.
            _cellGrid[series * colCount + index] = new(cell.Key, cell.WorldRect, ChartFrameModelBase.ToSkColor(cell.Fill),
               cell.Badge, cell.IsBadge, true);
         }
      }

      // A missing or non-positive metric falls back to the defaults of 9.5, 9.5 and 12.
      _headerFontSize = batch.Metrics is { HeaderFontSize: > 0 } sm ? sm.HeaderFontSize : 9.5;
      _cornerCaptionFontSize = batch.Metrics is { CornerCaptionFontSize: > 0 } cm ? cm.CornerCaptionFontSize : 9.5;
      _headerLineHeight = batch.Metrics is { HeaderLineHeight: > 0 } hm ? hm.HeaderLineHeight : 12;
      _columnHeaders.Clear();
      // Header lines are clamped to one or two; 5 becomes 2, while 0 or a missing value becomes 1.
      int maxLines = System.Math.Clamp(batch.Metrics?.HeaderMaxLines ?? 1, 1, 2);
      foreach (var header in layout.ColumnHeaders)
      {
         var (first, second) = FitHeaderText(header.Text, header.WorldRect.Width, maxLines, _headerFontSize);
         _columnHeaders.Add(new(header.Text, header.WorldRect, first, second));
      }

      var rowColors = batch.RowColors;
      var rowLabelFont = GetFont(11.5f, false);
      _rowLabels.Clear();
      for (int i = 0; i < layout.RowLabels.Count; i++)
      {
         var label = layout.RowLabels[i];
         // When RowColors is shorter than the label list, the remaining rows get no swatch.
         RgbaColor? color = rowColors is not null && i < rowColors.Count ? rowColors[i] : null;
         var swatch = color is { } c ? (SKColor?)ChartFrameModelBase.ToSkColor(c) : null;
         double width = label.WorldRect.Width;
         if (swatch is not null)
         {
            // 15 is also the amount RenderContent shifts the text right by when it draws the
            // swatch.
            width -= 15; // keep the text clear of the swatch when one is shown
         }

         // Fitting estimates width from character count, while the measured width from the real
         // font sets the length of the hover underline.
         string fittedText = FitText(label.Text, width, 11.5);
         double measuredWidth = string.IsNullOrEmpty(fittedText) ? 0 : rowLabelFont.MeasureText(fittedText);
         _rowLabels.Add(new(label.Text, label.WorldRect, swatch, fittedText, measuredWidth));
      }

      // Pairs whose row is out of range are dropped, and a later pair for the same row overwrites
      // an earlier one.
      _rowLabelLinkPairs = new GridRowLabelLinkPairSpec?[rowCount];
      if (batch.RowLabelLinkPairs is { } pairs)
      {
         foreach (var pair in pairs)
         {
            if ((uint)pair.Row < (uint)rowCount)
            {
               _rowLabelLinkPairs[pair.Row] = pair;
            }
         }
      }

      _cornerCaptionRect = layout.CornerCaptionRect;
      // The caption is fitted only when the geometry supplies a rect; without one it is kept as
      // given, and RenderContent never draws it.
      _cornerCaption = _cornerCaptionRect is { } cornerRect ? FitText(batch.HeaderCaption, cornerRect.Width, _cornerCaptionFontSize) : batch.HeaderCaption;

      _cellFills.Invalidate();
      _hasBatch = true;
   }

   protected override void RenderContent(SKCanvas canvas)
   {
      // Reset before the early return so the count always describes this frame.
      LastRenderDrawnCellCount = 0;
      if (!_hasBatch)
      {
         return;
      }

      ApplyThemePaints();
      long now = RenderClock.NowTicks;
      double zoom = Camera.Scale;
      // Text under 2.5 screen units is skipped; at zoom 0.25 a 9.5 header gives 2.375, so headers
      // hide.
      bool headersVisible = System.Math.Max(_headerFontSize, _cornerCaptionFontSize) * zoom >= 2.5;
      bool rowLabelsVisible = 11.5 * zoom >= 2.5;
      bool textVisible = Elvoro.Rendering.Workspace.Core.Lod.ShouldDrawText(10.5 * zoom);
      bool hasTargets = Effects.HasTargets;
      Effects.IdsOn("label-hover", _rowLabelHoverBuffer);

      if (headersVisible && _cornerCaptionRect is { } cap && IsVisible(cap))
      {
         DrawLabel(canvas, _cornerCaption, cap.Left, (float)(cap.Top + _cornerCaptionFontSize), (float)_cornerCaptionFontSize, _headerPaint);
      }

      // The stride thins headers so drawn labels stay at least 54 screen pixels apart.
      int stride = HeaderLabelStride();
      for (int c = 0; c < _columnHeaders.Count; c++)
      {
         var header = _columnHeaders[c];
         if (!IsVisible(header.WorldRect))
         {
            continue;
         }

         // The last column is always labelled; with stride 3 and 8 columns, headers 0, 3, 6 and 7
         // are drawn.
         bool drawn = c % stride == 0 || c == _columnHeaders.Count - 1;
         if (headersVisible && drawn)
         {
            double midX = (header.WorldRect.Left + header.WorldRect.Right) / 2.0;
            DrawLabel(canvas, header.FirstLine, (float)midX, (float)(header.WorldRect.Top + _headerFontSize), (float)_headerFontSize, _headerPaint, SKTextAlign.Center);
            if (!string.IsNullOrEmpty(header.SecondLine))
            {
               DrawLabel(canvas, header.SecondLine, (float)midX, (float)(header.WorldRect.Top + _headerFontSize + _headerLineHeight), (float)_headerFontSize, _headerPaint, SKTextAlign.Center);
            }
         }

         if (hasTargets)
         {
            // Effect rings are drawn even when header text is hidden or skipped by the stride.
            // Headers use Series -1 and row labels Index -1, so they are keyed apart from cells.
            Effects.DrawAbove(canvas, new(Series: -1, Index: c), RingRect(header.WorldRect), now);
         }
      }

      for (int r = 0; r < _rowLabels.Count; r++)
      {
         var label = _rowLabels[r];
         if (!IsVisible(label.WorldRect))
         {
            continue;
         }

         int rowHeight = label.WorldRect.Bottom - label.WorldRect.Top;
         double textLeft = label.WorldRect.Left;
         if (label.SwatchColor is { } swatch)
         {
            // Centres the 9-unit swatch vertically; a row 20 tall puts its top at Top + 5.5,
            // rounded to the integer Rect.
            double sy = label.WorldRect.Top + (rowHeight - 9) / 2.0;
            var swatchBox = new Rect(label.WorldRect.Left, (int)System.Math.Round(sy), label.WorldRect.Left + 9,
               (int)System.Math.Round(sy + 9));
            _rowSwatchPaint.Color = swatch;
            canvas.DrawRoundRect(WorldToScreen(swatchBox), 2, 2, _rowSwatchPaint);
            textLeft += 15;
         }

         if (rowLabelsVisible)
         {
            // The baseline sits 11.5 * 0.35, about 4 units, below the row middle so the glyphs
            // look vertically centred.
            float baseline = (float)(label.WorldRect.Top + rowHeight / 2.0 + 11.5 * 0.35);
            // A link pair replaces the fitted label; its three texts go at their own rect
            // positions, ignoring the swatch shift.
            if (_rowLabelLinkPairs.Length > r && _rowLabelLinkPairs[r] is { } pair)
            {
               DrawLabel(canvas, pair.SourceText, pair.SourceRect.Left, baseline, 11.5f, _rowLabelPaint);
               DrawLabel(canvas, pair.ArrowText, pair.ArrowRect.Left, baseline, 11.5f, _rowLabelPaint);
               DrawLabel(canvas, pair.TargetText, pair.TargetRect.Left, baseline, 11.5f, _rowLabelPaint);
               if (_hoveredLinkRow == r && _hoveredLinkOrdinal == 0)
               {
                  DrawLinkUnderline(canvas, pair.SourceRect, baseline);
               }
               else if (_hoveredLinkRow == r && _hoveredLinkOrdinal == 1)
               {
                  DrawLinkUnderline(canvas, pair.TargetRect, baseline);
               }
            }
            else
            {
               DrawLabel(canvas, label.FittedText, (float)textLeft, baseline, 11.5f, _rowLabelPaint);
               // The underline length comes from the width measured in Rebuild, not from the whole
               // label rect.
               if (_rowLabelHoverBuffer.Contains(new(Series: r, Index: -1)) && !string.IsNullOrEmpty(label.FittedText))
               {
                  DrawLinkUnderline(canvas,
                     new((int)System.Math.Round(textLeft), label.WorldRect.Top,
                        (int)System.Math.Round(textLeft + label.FittedTextWidth), label.WorldRect.Bottom), baseline);
               }
            }
         }

         if (hasTargets)
         {
            Effects.DrawAbove(canvas, new(Series: r, Index: -1), RingRect(label.WorldRect), now);
         }
      }

      // Fills are drawn after the labels and before the cell text, so the text sits on top of
      // them.
      _cellFills.Draw(canvas, _worldPlotRect, Camera.OffsetX, Camera.OffsetY, Camera.Scale, Width, Height, _recordCellFills);
      int columnCount = _columnHeaders.Count;
      // The overlay pass is limited to the visible world region of the plot and skipped when none
      // of it is on screen.
      if (columnCount > 0
         && StaticRasterCache.TryVisibleWorldRegion(_worldPlotRect, Camera.OffsetX, Camera.OffsetY, Camera.Scale, Width, Height,
            out var visibleWorld))
      {
         FindRowRange(visibleWorld.Top, visibleWorld.Bottom, out int rowStart, out int rowEnd);
         FindColumnRange(visibleWorld.Left, visibleWorld.Right, out int colStart, out int colEnd);
         for (int r = rowStart; r < rowEnd; r++)
         {
            int rowOffset = r * columnCount;
            for (int c = colStart; c < colEnd; c++)
            {
               var cell = _cellGrid[rowOffset + c];
               // The per-cell IsVisible test trims cells the row and column ranges still include
               // at their edges.
               if (!cell.Populated || !IsVisible(cell.WorldRect))
               {
                  continue;
               }

               LastRenderDrawnCellCount++;
               // Badges take the row-label paint at 11.5 and obey rowLabelsVisible, while value
               // text has its own paint and LOD check.
               if (cell.IsBadge && !string.IsNullOrEmpty(cell.Badge))
               {
                  // A pared-matrix badge (×N / n.v.) reads in the row-label ink, upright — unlike cell value text.
                  if (rowLabelsVisible)
                  {
                     int height = cell.WorldRect.Bottom - cell.WorldRect.Top;
                     double midX = (cell.WorldRect.Left + cell.WorldRect.Right) / 2.0;
                     DrawLabel(canvas, cell.Badge, (float)midX, (float)(cell.WorldRect.Top + height / 2.0 + 11.5 * 0.35), 11.5f, _rowLabelPaint,
                        SKTextAlign.Center);
                  }
               }
               else if (textVisible && !string.IsNullOrEmpty(cell.Badge))
               {
                  // A transparent cell takes the plain label colour, any other fill a colour
                  // contrasting with it.
                  _cellTextPaint.Color = cell.Fill.Alpha == 0 ? WithAlpha(LabelColor, 235) : ThemedContrastingLabelColor(cell.Fill, 235);
                  double midX = (cell.WorldRect.Left + cell.WorldRect.Right) / 2.0;
                  // The 3.675 added to midY below is 10.5 * 0.35, the same baseline ratio the row
                  // labels use.
                  double midY = (cell.WorldRect.Top + cell.WorldRect.Bottom) / 2.0;
                  // 10.5px upright so a small-type value like "2.12.0.1" stays legible at fit-zoom.
                  DrawLabel(canvas, cell.Badge, (float)midX, (float)(midY + 3.675), 10.5f, _cellTextPaint, SKTextAlign.Center);
               }

               if (hasTargets)
               {
                  Effects.DrawAbove(canvas, cell.Key, RingRect(cell.WorldRect), now);
               }
            }
         }
      }
   }

   private SKRect RingRect(Rect worldRect)
   {
      // The ring is grown by 2.5 pixels per side after conversion, so its margin stays constant at
      // every zoom.
      return SKRect.Inflate(WorldToScreen(worldRect), 2.5f, 2.5f);
   }

   private void DrawLinkUnderline(SKCanvas canvas, Rect worldRect, float baseline)
   {
      // The offset of 2 is in world units, so the gap below the text scales with zoom.
      float lineY = baseline + 2;
      var p1 = WorldToScreen(new PointD(worldRect.Left, lineY));
      var p2 = WorldToScreen(new PointD(worldRect.Right, lineY));
      _rowLabelHoverUnderlinePaint.Color = ThemedLabelColor;
      canvas.DrawLine(p1.X, p1.Y, p2.X, p2.Y, _rowLabelHoverUnderlinePaint);
   }

   private void ApplyThemePaints()
   {
      // Headers are dimmest at alpha 130, row labels 210 and cell text 235.
      _rowLabelPaint.Color = WithAlpha(LabelColor, 210);
      _headerPaint.Color = WithAlpha(LabelColor, 130);
      _cellTextPaint.Color = WithAlpha(LabelColor, 235);
   }

   private int HeaderLabelStride()
   {
      // With zero or one header there is nothing to thin.
      if (_columnHeaders.Count <= 1)
      {
         return 1;
      }

      var first = WorldToScreen(_columnHeaders[0].WorldRect);
      // Only the first header's width is used, and Max(1, …) avoids dividing by zero; at 20
      // pixels, Ceiling(54 / 20) gives stride 3.
      double cellScreenWidth = System.Math.Max(1, first.Width);
      const double minScreenSpacing = 54;
      return System.Math.Max(1, (int)System.Math.Ceiling(minScreenSpacing / cellScreenWidth));
   }

   private static SKColor WithAlpha(SKColor color, byte alpha) => new(color.Red, color.Green, color.Blue, alpha);

   /// <summary>
   /// Called by the raster cache when it needs to record fills for a cull region; it draws only
   /// fills, never text.
   /// </summary>
   private void RecordVisibleCellFills(SKCanvas canvas, Rect cullRegion)
   {
      int columnCount = _columnHeaders.Count;
      if (columnCount == 0)
      {
         return;
      }

      FindRowRange(cullRegion.Top, cullRegion.Bottom, out int rowStart, out int rowEnd);
      FindColumnRange(cullRegion.Left, cullRegion.Right, out int colStart, out int colEnd);
      for (int r = rowStart; r < rowEnd; r++)
      {
         int rowOffset = r * columnCount;
         for (int c = colStart; c < colEnd; c++)
         {
            var cell = _cellGrid[rowOffset + c];
            // A transparent cell with text shows as text only, while a transparent cell without
            // text is painted in the empty-cell colour.
            if (!cell.Populated || (cell.Fill.Alpha == 0 && !string.IsNullOrEmpty(cell.Badge)))
            {
               continue;
            }

            // The rect is copied straight from the world rect with no WorldToScreen call, unlike
            // the overlay pass.
            var screenRect = new SKRect(cell.WorldRect.Left, cell.WorldRect.Top, cell.WorldRect.Right, cell.WorldRect.Bottom);
            _cellPaint.Color = cell.Fill.Alpha == 0 ? ThemedEmptyCellColor : cell.Fill;
            canvas.DrawRoundRect(screenRect, 2, 2, _cellPaint);
         }
      }
   }

   /// <summary>
   /// The first search finds the first column whose right edge is at or past left; the second finds
   /// the first column after it whose left edge is past right. The range is half-open; with 10-wide
   /// columns from 0, left 25 and right 42 give columns 2 to 4.
   /// </summary>
   private void FindColumnRange(double left, double right, out int colStart, out int colEndExclusive)
   {
      int count = _columnHeaders.Count;
      if (count == 0)
      {
         colStart = colEndExclusive = 0;
         return;
      }

      int lo = 0;
      int hi = count;
      while (lo < hi)
      {
         int mid = (lo + hi) / 2;
         if (_columnHeaders[mid].WorldRect.Right >= left)
         {
            hi = mid;
         }
         else
         {
            lo = mid + 1;
         }
      }

      colStart = lo;
      lo = colStart;
      hi = count;
      while (lo < hi)
      {
         int mid = (lo + hi) / 2;
         if (_columnHeaders[mid].WorldRect.Left > right)
         {
            hi = mid;
         }
         else
         {
            lo = mid + 1;
         }
      }

      colEndExclusive = lo;
   }

   /// <summary>
   /// Same pair of searches as FindColumnRange, over row label tops and bottoms, returning a
   /// half-open row range.
   /// </summary>
   private void FindRowRange(double top, double bottom, out int rowStart, out int rowEndExclusive)
   {
      int count = _rowLabels.Count;
      if (count == 0)
      {
         rowStart = rowEndExclusive = 0;
         return;
      }

      int lo = 0;
      int hi = count;
      while (lo < hi)
      {
         int mid = (lo + hi) / 2;
         if (_rowLabels[mid].WorldRect.Bottom >= top)
         {
            hi = mid;
         }
         else
         {
            lo = mid + 1;
         }
      }

      rowStart = lo;
      lo = rowStart;
      hi = count;
      while (lo < hi)
      {
         int mid = (lo + hi) / 2;
         if (_rowLabels[mid].WorldRect.Top > bottom)
         {
            hi = mid;
         }
         else
         {
            lo = mid + 1;
         }
      }

      rowEndExclusive = lo;
   }

   protected override void DisposeCartesianResources()
   {
      // Drop the cached raster before the paints.
      _cellFills.Invalidate();
      _cellPaint.Dispose();
      _cellTextPaint.Dispose();
      _headerPaint.Dispose();
      _rowLabelPaint.Dispose();
      _rowLabelHoverUnderlinePaint.Dispose();
      _rowSwatchPaint.Dispose();
   }

   /// <summary>
   /// Estimates 0.58 × font size per character; width 60 at size 10 allows 10 characters, so a
   /// 14-character text becomes its first 7 plus "...". With 3 or fewer allowed it is cut with no
   /// ellipsis, and null or empty text is returned unchanged.
   /// </summary>
   private static string FitText(string text, double worldWidth, double fontSize)
   {
      if (string.IsNullOrEmpty(text))
      {
         return text;
      }

      int maxChars = System.Math.Max(1, (int)System.Math.Floor(worldWidth / (fontSize * 0.58)));
      if (text.Length <= maxChars)
      {
         return text;
      }

      if (maxChars <= 3)
      {
         return text.Substring(0, maxChars);
      }

      return text.Substring(0, maxChars - 3) + "...";
   }

   /// <summary>
   /// Splits at the last space at or before maxChars, or hard at maxChars when none is found. Only
   /// the second line is fitted, so "Total monthly revenue" with 10 characters gives "Total" and
   /// "monthly...".
   /// </summary>
   private static (string First, string? Second) FitHeaderText(string text, double worldWidth, int maxLines, double fontSize)
   {
      if (string.IsNullOrEmpty(text) || maxLines <= 1)
      {
         return (FitText(text, worldWidth, fontSize), null);
      }

      int maxChars = System.Math.Max(1, (int)System.Math.Floor(worldWidth / (fontSize * 0.58)));
      if (text.Length <= maxChars)
      {
         return (text, null);
      }

      int splitAt = text.LastIndexOf(' ', System.Math.Min(maxChars, text.Length - 1));
      if (splitAt <= 0)
      {
         splitAt = maxChars;
      }

      string first = text.Substring(0, splitAt).TrimEnd();
      string second = text.Substring(splitAt).TrimStart();
      return (first, FitText(second, worldWidth, fontSize));
   }

   /// <summary>
   /// IsBadge picks the upright row-label style over value text. Populated is true for every slot
   /// Rebuild fills and false in a default instance.
   /// </summary>
   private readonly record struct CachedCell(ChartDatumKey Key, Rect WorldRect, SKColor Fill,
      string? Badge, bool IsBadge = false, bool Populated = true);

   private readonly record struct CachedHeader(string Text, Rect WorldRect, string FirstLine, string? SecondLine);

   /// <summary>
   /// FittedTextWidth is measured in Rebuild with the 11.5 row-label font.
   /// </summary>
   private readonly record struct CachedRowLabel(string Text, Rect WorldRect, SKColor? SwatchColor, string FittedText,
      double FittedTextWidth);
}
