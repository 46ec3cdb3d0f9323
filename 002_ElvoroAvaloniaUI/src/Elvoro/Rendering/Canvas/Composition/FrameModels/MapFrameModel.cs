/*
 * Retains the last map state pushed to it as messages and repaints that state onto a Skia canvas
 * on demand. Handle routes each message: shared camera, suspension and typography messages go to a
 * FrameMessagePrelude, while snapshots and batches replace the basemap image, markers, cluster
 * plates, subjects, trail or tween lists wholesale. Render reads the state back in a fixed order:
 * basemap or placeholder, then markers and regions, then the trail, then either the tweening
 * subjects or the clustered subjects. World coordinates map to screen as world times Camera.Scale
 * plus the camera offset. Many paints and paths are mutated in place per draw rather than
 * allocated.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Map;

namespace Elvoro.Rendering.Canvas.Composition.FrameModels;

/// <summary>
/// The retained map frame.
///
/// A map is a world-space image — the basemap raster — with authored location markers
/// and tracker state over it, all projected through one camera. The frame keeps the
/// last batch it was sent (image, markers, camera) and repaints it.
/// </summary>
public sealed class MapFrameModel : IDisposable
{
    /// <summary>
    /// Hovered markers grow by 28 percent; for example a 10 px marker becomes 12.8 px.
    /// </summary>
    private const double HoveredMarkerScale = 1.28;
    /// <summary>
    /// Halo alpha that replaces the style's MarkerHaloAlpha while a marker is hovered.
    /// </summary>
    private const byte HoveredMarkerHaloAlpha = 150;
    /// <summary>
    /// Screen-pixel gap between a shape's edge and its selection or interaction ring.
    /// </summary>
    private const float InteractionRingGap = 5f;
    private const float InteractionRingWidth = 2f;
    /// <summary>
    /// Each colour row weights red, green and blue by luminance coefficients summing to 1 and keeps
    /// alpha unchanged, so any colour becomes a grey of matching brightness; used for held
    /// subjects.
    /// </summary>
    private static readonly float[] GreyscaleMatrix =
    {
        0.2126f, 0.7152f, 0.0722f, 0, 0,
        0.2126f, 0.7152f, 0.0722f, 0, 0,
        0.2126f, 0.7152f, 0.0722f, 0, 0,
        0, 0, 0, 1, 0
    };
    /// <summary>
    /// Cached once in the constructor so passing the fallback resolver to every text draw does not
    /// create a new delegate on each call.
    /// </summary>
    private readonly Func<SKTypeface, float, SKFont> _resolveFallbackFont;
    private readonly FallbackTextDrawer.RunCache _fallbackRuns = new();
    /// <summary>
    /// Shared by halos, pins, regions, label boxes, subject discs and the placeholder; each user
    /// sets Color, and ColorFilter where needed, just before drawing.
    /// </summary>
    private readonly SKPaint _fillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    /// <summary>
    /// Scratch path for the circular clip around profile images; it is reset before each use.
    /// </summary>
    private readonly SKPath _subjectClipScratch = new();
    private readonly SkiaFontCache _fontCache = new(128);
    // Keyed by (text, quantized size) rather than text alone: marker labels draw at a zoom-dependent size,
    // so one string spans many keys (MarkerCount x zoom buckets). Bounded by a plain cap and
    // wholesale-cleared on reset / typography change.
    [AuditedCacheExemption("Marker/region label measured widths keyed by (text, quantized font size); cleared wholesale at its cap and on reset/typography change — bounded by visible labels times zoom buckets, never per frame.")]
    private readonly Dictionary<(string Text, int Size), float> _labelWidths = new();
    private readonly SKPaint _imagePaint = new() { IsAntialias = true };
    private readonly SKPaint _subjectImagePaint = new() { IsAntialias = true };
    /// <summary>
    /// Retained batches; each is replaced wholesale by its message and never merged.
    /// </summary>
    private readonly List<MarkerSpec> _markers = new();
    private readonly List<MapClusterPlateSpec> _clusterPlates = new();
    private readonly List<MapSubjectSpec> _subjects = new();
    private readonly List<MapTweenSubjectSpec> _tweenSubjects = new();
    private readonly SKPaint _placeholderPen = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke
    };
    private readonly SKPaint _plateFillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _plateStrokePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    /// <summary>
    /// Attached temporarily to the fill and image paints for held subjects, then detached again.
    /// </summary>
    private readonly SKColorFilter _greyscaleFilter =
        SKColorFilter.CreateColorMatrix(GreyscaleMatrix);
    /// <summary>
    /// Holds the camera, the suspension flag and the font family, all fed by common messages.
    /// </summary>
    private readonly FrameMessagePrelude _prelude = new();
    private readonly SKPaint _ringPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke
    };
    private readonly SKPath _regionPath = new();
    private readonly SKPaint _subjectRingPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke
    };
    private readonly SKPaint _subjectTextPaint = new() { IsAntialias = true };
    private readonly SKPaint _trackedRingPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke
    };
    /// <summary>
    /// Star outline rebuilt in place for each marker that has no authored icon.
    /// </summary>
    private readonly SKPath _star = new();
    private readonly SKPaint _textPaint = new() { IsAntialias = true };
    private readonly SKPaint _trailPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    private readonly SKPaint _trailHeadPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    private readonly SKPaint _trailDotPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly List<MapTrailPointSpec> _trail = new();
    /// <summary>
    /// Starts from the default palette so ApplyVisualStyle in the constructor has values before any
    /// snapshot arrives.
    /// </summary>
    private MapPaletteSnapshot _palette = MapPaletteSnapshot.Default;
    private SKImage? _image;
    /// <summary>
    /// Set together by MapInteractionStateMsg and compared against marker and subject TagIds;
    /// cleared on reset.
    /// </summary>
    private Guid? _hoveredTagId;
    private Guid? _selectedTagId;
    /// <summary>
    /// World size of the current basemap; zero or less makes DrawBackground fall back to the
    /// style's default world size.
    /// </summary>
    private int _imageHeight;
    private int _imageWidth;
    private SKColor _labelBoxColor;
    private SKColor _labelColor;
    private SKColor _placeholderColor;
    /// <summary>
    /// Trail dot radius in world units, scaled by the camera at draw time, unlike the trail line
    /// widths, which are screen pixels.
    /// </summary>
    private double _trailDotWorldRadius;
    /// <summary>
    /// Tween timing from the last MapTweenBatchMsg: the duration is non-negative and the fade
    /// window lies in (0, 1].
    /// </summary>
    private long _tweenDurationTicks;
    private double _tweenFadeWindow;
    private long _tweenStartTicks;
    private bool _disposed;

    /// <summary>
    /// Applies the default palette's paint settings so rings and the placeholder draw correctly
    /// before any snapshot.
    /// </summary>
    public MapFrameModel()
    {
        _resolveFallbackFont = GetFallbackFont;
        ApplyVisualStyle();
    }

    private CameraState Camera => _prelude.Camera;
    public bool Suspended => _prelude.Suspended;

    public int MarkerCount => _markers.Count;
    public int TrailPointCount => _trail.Count;
    public int SubjectCount => _subjects.Count;
    public int TweenSubjectCount => _tweenSubjects.Count;
    public bool HasImage => _image is not null;

    /// <summary>
    /// Returns true when the message was consumed. Common messages are offered to the prelude
    /// before the disposal check, so camera, suspension and typography updates are still accepted
    /// after Dispose; every other message is refused once disposed, and unknown types return false.
    /// </summary>
    public bool Handle(object message)
    {
        // Captured before the prelude applies the message, so a typography change can be detected
        // by comparing families.
        var priorFontFamily = _prelude.FontFamily;
        if (_prelude.HandleCommon(message))
        {
            // The width cache is keyed by font size, not family — a typography change invalidates it.
            if (message is TypographyMsg && !string.Equals(priorFontFamily, _prelude.FontFamily, StringComparison.Ordinal))
            {
                _labelWidths.Clear();
            }
            return true;
        }

        if (_disposed)
        {
            return false;
        }

        switch (message)
        {
            case MapSurfaceSnapshotMsg snapshot:
                // A snapshot replaces palette, image, world size, markers and clusters together;
                // trail and tween state are left as they were.
                _palette = snapshot.Palette;
                // Paints derived from the palette must be refreshed right after it changes, or
                // rings, labels and the placeholder keep the old colours.
                ApplyVisualStyle();
                _image = snapshot.Image;
                _imageWidth = snapshot.WorldWidth;
                _imageHeight = snapshot.WorldHeight;
                ReplaceMarkers(snapshot.Markers);
                ReplaceClusters(snapshot.ClusterPlates, snapshot.Subjects);
                break;
            case MapSurfaceBatchMsg markers:
                ReplaceMarkers(markers.Markers);
                break;
            case MapClusterBatchMsg subjects:
                ReplaceClusters(subjects.ClusterPlates, subjects.Subjects);
                break;
            case MapTrailBatchMsg trail:
                // Trail batches carry the trail colours and widths as well as the points.
                ReplaceTrail(trail);
                break;
            case MapTweenBatchMsg tween:
                ReplaceTween(tween);
                break;
            case MapInteractionStateMsg interaction:
                _hoveredTagId = interaction.HoveredTagId;
                _selectedTagId = interaction.SelectedTagId;
                break;
            // Dropping the tween list returns Render to drawing the cluster plates and subjects.
            case ClearMapTweenMsg:
                _tweenSubjects.Clear();
                break;
            case DisposeMapFrameMsg:
                Dispose();
                break;
            // Reset empties the retained content, image and interaction ids; the palette and the
            // trail and tween settings stay as last set here.
            case ResetMsg:
                _markers.Clear();
                _trail.Clear();
                _clusterPlates.Clear();
                _subjects.Clear();
                _tweenSubjects.Clear();
                _hoveredTagId = null;
                _selectedTagId = null;
                _image = null;
                _labelWidths.Clear();
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Renders at the current clock time; the overload taking ticks lets callers pin the tween
    /// time.
    /// </summary>
    public void Render(SKCanvas canvas)
    {
        Render(canvas, RenderClock.NowTicks);
    }

    public void Render(SKCanvas canvas, long nowTicks)
    {
        // Nothing is drawn while suspended or after disposal, so the canvas is left untouched.
        if (_disposed || _prelude.Suspended)
        {
            return;
        }

        // Background goes first so markers, trail and subjects all paint over the basemap.
        DrawBackground(canvas);
        MapVisualStyle style = _palette.VisualStyle;
        // Marker size follows zoom but never drops below the minimum screen radius; for example
        // world radius 6 at scale 0.5 gives 3, raised to a minimum of 4.
        var markerRadius = Math.Max(style.MinimumMarkerScreenRadius,
            style.MarkerWorldRadius * Camera.Scale);
        var labelSize = style.LabelWorldFontSize * Camera.Scale;
        // Location labels appear only once the zoomed size reaches the threshold; labelPx is
        // floored at the minimum font size so hovered or selected names still get a readable size
        // when zoomed far out.
        var drawLabels = labelSize >= style.LocationLabelMinimumScreenSize;
        var labelPx = (float)Math.Max(style.MinimumFontScreenSize, labelSize);
        for (var i = 0; i < _markers.Count; i++)
        {
            var marker = _markers[i];
            var hovered = marker.TagId == _hoveredTagId;
            var selected = marker.TagId == _selectedTagId;
            // A selected or hovered marker earns its name at every zoom, so it is never left anonymous.
            var drawLabel = drawLabels || hovered || selected;
            var radius = hovered ? markerRadius * HoveredMarkerScale : markerRadius;
            // World to screen: world times scale plus offset, so world 100 at scale 2 with offset
            // 50 lands at 250.
            var cx = (float)(marker.WorldX * Camera.Scale + Camera.OffsetX);
            var cy = (float)(marker.WorldY * Camera.Scale + Camera.OffsetY);
            // Region markers draw their own shape, pin and label, so the halo, star and glyph
            // steps below are skipped for them.
            if (marker.RegionKind.HasValue)
            {
                DrawRegion(canvas, marker, cx, cy, labelPx, style, selected, drawLabel);
                continue;
            }
            // Halo disc behind the pin, tinted with the marker colour but with the style or hover
            // alpha instead of the fill's own alpha.
            _fillPaint.Color = new SKColor(
                marker.Fill.R,
                marker.Fill.G,
                marker.Fill.B,
                hovered ? HoveredMarkerHaloAlpha : style.MarkerHaloAlpha);
            canvas.DrawCircle(cx, cy, (float)(radius * style.MarkerHaloScale), _fillPaint);
            // Restores the marker's own colour, alpha included, after the halo used a substitute
            // alpha.
            _fillPaint.Color = Sk(marker.Fill);
            if (marker.HasAuthoredIcon)
            {
                // Authored-icon marker: a round pin; the glyph is drawn over it as an overlay.
                canvas.DrawCircle(cx, cy, (float)radius, _fillPaint);
                canvas.DrawCircle(cx, cy, (float)radius, _ringPaint);
            }
            else
            {
                // Markers without an authored icon get a star sized by the radius, which is
                // enlarged while hovered.
                BuildStar(cx, cy, (float)radius);
                canvas.DrawPath(_star, _fillPaint);
                canvas.DrawPath(_star, _ringPaint);
            }
            // Identity images and initials fit in a square inset from the pin by GlyphInsetScale.
            var glyph = (float)(radius * style.GlyphInsetScale);
            if (marker.IdentityImage is not null)
            {
                _subjectImagePaint.Color = SKColors.White;
                canvas.DrawImage(marker.IdentityImage, new SKRect(cx - glyph / 2, cy - glyph / 2, cx + glyph / 2, cy + glyph / 2), _subjectImagePaint);
            }
            else if (!string.IsNullOrEmpty(marker.Initial))
            {
                // Font size tracks the pin radius but stays at or above the minimum font size, and
                // the initial's measured width is capped at the radius.
                DrawSubjectInitial(canvas, marker.Initial, new SKPoint(cx, cy), (float)radius, (float)Math.Max(style.MinimumFontScreenSize, radius), 1);
            }
            if (selected)
            {
                canvas.DrawCircle(cx, cy, (float)radius + InteractionRingGap, _ringPaint);
            }
            if (drawLabel && !string.IsNullOrEmpty(marker.Label))
            {
                // The label sits right of the unhovered marker radius plus a zoom-scaled gap,
                // raised by half the font size to centre it on the pin; using markerRadius keeps
                // the label from moving when hover enlarges the pin.
                DrawLabel(canvas, marker.Label, cx + (float)markerRadius + (float)(style.LabelGapWorld * Camera.Scale), cy - labelPx / 2, labelPx);
            }
        }

        DrawTrail(canvas);
        // While any tween subjects remain, they replace the cluster plates and subjects entirely;
        // they stay after the tween finishes until cleared or replaced.
        if (_tweenSubjects.Count > 0)
        {
            DrawTweenSubjects(canvas, TweenProgress(nowTicks));
        }
        else
        {
            DrawSubjectClusters(canvas);
        }
    }

    /// <summary>
    /// Draws a region marker: a translucent filled shape with a stroked outline, a small pin at the
    /// centre, and the label above the region's top edge.
    /// </summary>
    private void DrawRegion(SKCanvas canvas, MarkerSpec marker, float cx, float cy, float font, MapVisualStyle style, bool selected, bool drawLabel)
    {
        _fillPaint.Color = new SKColor(marker.Fill.R, marker.Fill.G, marker.Fill.B, style.RegionFillAlpha);
        // The plate stroke paint is shared with cluster plates, so its path effect is cleared and
        // its colour and width set here for region outlines.
        _plateStrokePaint.PathEffect = null;
        _plateStrokePaint.Color = new SKColor(marker.Fill.R, marker.Fill.G, marker.Fill.B, style.RegionStrokeAlpha);
        _plateStrokePaint.StrokeWidth = (float)style.RegionStrokeWidth;
        switch (marker.RegionKind)
        {
            case MapRegionShapeKind.Circle:
                // Circle regions are sized in world units, so they scale with zoom with no minimum
                // size.
                var radius = (float)(marker.RegionWorldSize * Camera.Scale);
                canvas.DrawCircle(cx, cy, radius, _fillPaint);
                canvas.DrawCircle(cx, cy, radius, _plateStrokePaint);
                if (selected)
                {
                    canvas.DrawCircle(cx, cy, radius + InteractionRingGap, _ringPaint);
                }
                break;
            default:
                // Any other kind is treated as a polygon; fewer than three vertices leave the path
                // empty, so nothing is filled or stroked.
                BuildRegionPath(marker);
                canvas.DrawPath(_regionPath, _fillPaint);
                canvas.DrawPath(_regionPath, _plateStrokePaint);
                if (selected)
                {
                    // Polygon selection strokes the outline itself with the ring paint, rather
                    // than an offset ring as circles get.
                    canvas.DrawPath(_regionPath, _ringPaint);
                }
                break;
        }
        // The centre pin uses the minimum screen radius at every zoom.
        var pinRadius = (float)style.MinimumMarkerScreenRadius;
        _fillPaint.Color = Sk(marker.Fill);
        canvas.DrawCircle(cx, cy, pinRadius, _fillPaint);
        canvas.DrawCircle(cx, cy, pinRadius, _ringPaint);
        if (drawLabel && !string.IsNullOrEmpty(marker.Label))
        {
            // The label's left edge sits one font size left of the centre, and its top is raised
            // by one font size plus the box padding above the region's screen-space top.
            DrawLabel(canvas, marker.Label, cx - font, (float)(marker.RegionTopWorldY * Camera.Scale + Camera.OffsetY) - font - (float)style.LabelBoxPaddingY, font);
        }
    }

    /// <summary>
    /// Rebuilds the shared region path in screen space from the marker's world vertices, closing it
    /// back to the first vertex.
    /// </summary>
    private void BuildRegionPath(MarkerSpec marker)
    {
        _regionPath.Reset();
        var vertices = marker.RegionVertices;
        if (vertices is null || vertices.Count < 3)
        {
            return;
        }
        _regionPath.MoveTo((float)(vertices[0].WorldX * Camera.Scale + Camera.OffsetX), (float)(vertices[0].WorldY * Camera.Scale + Camera.OffsetY));
        for (var i = 1; i < vertices.Count; i++)
        {
            _regionPath.LineTo((float)(vertices[i].WorldX * Camera.Scale + Camera.OffsetX), (float)(vertices[i].WorldY * Camera.Scale + Camera.OffsetY));
        }
        _regionPath.Close();
    }

    /// <summary>
    /// Tells the host whether another frame is needed: only while tween subjects exist and now is
    /// before start plus duration, e.g. start 1000 with duration 500 animates until tick 1500,
    /// after which progress stays clamped at 1.
    /// </summary>
    public bool ShouldAnimate(long nowTicks)
    {
        return !_disposed && !_prelude.Suspended
            && _tweenSubjects.Count > 0
            && nowTicks < _tweenStartTicks + _tweenDurationTicks;
    }

    /// <summary>
    /// Repeated calls do nothing; the flag is set first so Handle and Render stop using the paints
    /// being disposed. The basemap image is only released by reference, not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _subjectClipScratch.Dispose();
        _regionPath.Dispose();
        _fallbackRuns.Clear();
        _fontCache.Dispose();
        _fillPaint.Dispose();
        _imagePaint.Dispose();
        _subjectImagePaint.Dispose();
        _placeholderPen.Dispose();
        _plateFillPaint.Dispose();
        _plateStrokePaint.Dispose();
        _greyscaleFilter.Dispose();
        _ringPaint.Dispose();
        _subjectRingPaint.Dispose();
        _subjectTextPaint.Dispose();
        _trackedRingPaint.Dispose();
        _star.Dispose();
        _textPaint.Dispose();
        _trailPaint.Dispose();
        _trailHeadPaint.Dispose();
        _trailDotPaint.Dispose();
        _image = null;
        _markers.Clear();
        _trail.Clear();
        _clusterPlates.Clear();
        _subjects.Clear();
        _tweenSubjects.Clear();
    }

    /// <summary>
    /// Linear progress from start through duration, clamped to 0..1; start 1000, duration 500 and
    /// now 1250 give 0.5. A zero duration counts as finished.
    /// </summary>
    private double TweenProgress(long nowTicks)
    {
        if (_tweenDurationTicks <= 0)
        {
            return 1;
        }
        return Math.Clamp((double)(nowTicks - _tweenStartTicks) / _tweenDurationTicks, 0d, 1d);
    }

    /// <summary>
    /// Interpolates each tween subject between its captures: with both present it moves and blends
    /// opacity and scale, with only From it fades out at the end, and with only To it fades in at
    /// the start.
    /// </summary>
    private void DrawTweenSubjects(SKCanvas canvas, double progress)
    {
        MapVisualStyle style = _palette.VisualStyle;
        var baseRadius = Math.Max(style.MinimumMarkerScreenRadius,
            style.SubjectWorldRadius * Camera.Scale);
        for (var i = 0; i < _tweenSubjects.Count; i++)
        {
            var tween = _tweenSubjects[i];
            var from = tween.From;
            var to = tween.To;
            // Draw state: a present capture supplies the tween's visual properties
            // directly; an absent one falls back to its anchor subject.
            var anchor = tween.HasTo ? to : from;
            double worldX, worldY, opacity, discScale;
            if (tween.HasFrom && tween.HasTo)
            {
                worldX = Lerp(from.WorldX, to.WorldX, progress);
                worldY = Lerp(from.WorldY, to.WorldY, progress);
                opacity = Lerp(from.Opacity, to.Opacity, progress);
                discScale = Lerp(from.DiscScale, to.DiscScale, progress);
            }
            else if (tween.HasFrom)
            {
                worldX = from.WorldX;
                worldY = from.WorldY;
                // Fade-out over the last window: with a 0.25 window at progress 0.9 the factor is
                // (1 - 0.9) / 0.25 = 0.4, reaching 0 at progress 1.
                opacity = from.Opacity * (progress < 1d - _tweenFadeWindow
                    ? 1d
                    : (1d - progress) / _tweenFadeWindow);
                discScale = from.DiscScale;
            }
            else
            {
                worldX = to.WorldX;
                worldY = to.WorldY;
                // Fade-in over the first window: with a 0.25 window at progress 0.1 the factor is
                // 0.1 / 0.25 = 0.4.
                opacity = to.Opacity * (progress < _tweenFadeWindow
                    ? progress / _tweenFadeWindow
                    : 1d);
                discScale = to.DiscScale;
            }
            // A copy of the anchor carrying the interpolated values goes through the same
            // DrawSubject path as clustered subjects.
            DrawSubject(canvas, anchor with
            {
                WorldX = worldX,
                WorldY = worldY,
                Opacity = opacity,
                DiscScale = discScale
            }, baseRadius);
        }
    }

    /// <summary>
    /// Draws each cluster plate as a rounded box around its world bounds with a connector to its
    /// anchor, then all subjects over the plates.
    /// </summary>
    private void DrawSubjectClusters(SKCanvas canvas)
    {
        MapVisualStyle style = _palette.VisualStyle;
        var baseRadius = Math.Max(style.MinimumMarkerScreenRadius,
            style.SubjectWorldRadius * Camera.Scale);
        // Stroke width is reset to 1 because DrawRegion leaves the shared stroke paint at the
        // region stroke width.
        _plateFillPaint.Color = Sk(_palette.Subjects.PlateFill);
        _plateStrokePaint.Color = Sk(_palette.Subjects.PlateEdge);
        _plateStrokePaint.StrokeWidth = 1;
        for (var i = 0; i < _clusterPlates.Count; i++)
        {
            var plate = _clusterPlates[i];
            // Padding of one subject radius plus the zoom-scaled plate padding extends the box
            // beyond its world bounds on every side.
            var pad = baseRadius + style.ClusterPlatePaddingWorld * Camera.Scale;
            var rect = new SKRect(
                (float)(plate.LeftWorld * Camera.Scale + Camera.OffsetX - pad),
                (float)(plate.TopWorld * Camera.Scale + Camera.OffsetY - pad),
                (float)(plate.RightWorld * Camera.Scale + Camera.OffsetX + pad),
                (float)(plate.BottomWorld * Camera.Scale + Camera.OffsetY + pad));
            var radius = (float)(style.ClusterPlateRadiusWorld * Camera.Scale);
            canvas.DrawRoundRect(rect, radius, radius, _plateFillPaint);
            canvas.DrawRoundRect(rect, radius, radius, _plateStrokePaint);
            // A small connector joins the plate's top edge to its map-world anchor.
            var anchorX = (float)(plate.AnchorWorldX * Camera.Scale + Camera.OffsetX);
            var anchorY = (float)(plate.AnchorWorldY * Camera.Scale + Camera.OffsetY);
            // The connector runs vertically at the anchor's x, from the anchor to the plate's top
            // edge.
            canvas.DrawLine(anchorX, anchorY, anchorX, rect.Top, _plateStrokePaint);
        }
        for (var i = 0; i < _subjects.Count; i++)
        {
            DrawSubject(canvas, _subjects[i], baseRadius);
        }
    }

    /// <summary>
    /// Draws one subject disc with its identity content and rings; the clamped opacity scales the
    /// disc, image, initial, subject ring and tracked ring colours, so tweens fade these together.
    /// </summary>
    private void DrawSubject(SKCanvas canvas, MapSubjectSpec subject, double baseRadius)
    {
        MapVisualStyle style = _palette.VisualStyle;
        var point = new SKPoint(
            (float)(subject.WorldX * Camera.Scale + Camera.OffsetX),
            (float)(subject.WorldY * Camera.Scale + Camera.OffsetY));
        var radius = (float)(baseRadius * subject.DiscScale);
        var opacity = Math.Clamp(subject.Opacity, 0d, 1d);
        // Held subjects render through the greyscale filter, which is removed from the shared
        // paint right after each draw so later shapes keep their colour.
        var filter = subject.Held ? _greyscaleFilter : null;
        _fillPaint.Color = WithOpacity(Sk(subject.Fill), opacity);
        _fillPaint.ColorFilter = filter;
        canvas.DrawCircle(point, radius, _fillPaint);
        _fillPaint.ColorFilter = null;
        if (subject.IdentityImage is not null
            && subject.ImageKind == MapSubjectImageKind.Profile)
        {
            // Profile images are clipped to the disc, and restoring to the saved count removes the
            // clip afterwards.
            var save = canvas.Save();
            _subjectClipScratch.Reset();
            _subjectClipScratch.AddCircle(point.X, point.Y, radius);
            canvas.ClipPath(_subjectClipScratch, antialias: true);
            _subjectImagePaint.Color = WithOpacity(SKColors.White, opacity);
            _subjectImagePaint.ColorFilter = filter;
            canvas.DrawImage(
                subject.IdentityImage,
                new SKRect(point.X - radius, point.Y - radius, point.X + radius, point.Y + radius),
                _subjectImagePaint);
            _subjectImagePaint.ColorFilter = null;
            canvas.RestoreToCount(save);
        }
        else if (subject.IdentityImage is not null
            && subject.ImageKind == MapSubjectImageKind.Icon)
        {
            var glyph = (float)(radius * style.GlyphInsetScale);
            _subjectImagePaint.Color = WithOpacity(SKColors.White, opacity);
            _subjectImagePaint.ColorFilter = filter;
            canvas.DrawImage(
                subject.IdentityImage,
                new SKRect(point.X - glyph / 2, point.Y - glyph / 2, point.X + glyph / 2, point.Y + glyph / 2),
                _subjectImagePaint);
            _subjectImagePaint.ColorFilter = null;
        }
        else if (!string.IsNullOrEmpty(subject.Initial))
        {
            DrawSubjectInitial(canvas, subject.Initial!, point, radius,
                (float)Math.Max(style.MinimumFontScreenSize, radius), opacity);
        }
        var ring = subject.Held ? style.HeldRing : style.SubjectRing;
        _subjectRingPaint.Color = WithOpacity(Sk(ring), opacity);
        _subjectRingPaint.StrokeWidth = (float)(subject.Held
            ? style.HeldRingWidth : style.SubjectRingWidth);
        canvas.DrawCircle(point, radius, _subjectRingPaint);
        if (subject.Tracked)
        {
            _trackedRingPaint.Color = WithOpacity(Sk(style.TrackedRing), opacity);
            _trackedRingPaint.StrokeWidth = (float)style.TrackedRingWidth;
            canvas.DrawCircle(point, radius + (float)(style.TrackedRingExtraWorld * Camera.Scale), _trackedRingPaint);
        }
        // Selection and hover share one white ring at full alpha, regardless of the subject's
        // opacity.
        if (subject.TagId == _selectedTagId || subject.TagId == _hoveredTagId)
        {
            _trackedRingPaint.Color = SKColors.White;
            _trackedRingPaint.StrokeWidth = InteractionRingWidth;
            canvas.DrawCircle(point, radius + InteractionRingGap, _trackedRingPaint);
        }
        if (subject.TagId == _hoveredTagId && !string.IsNullOrEmpty(subject.Name))
        {
            // Hovered subjects name themselves; the rest stay anonymous pips.
            var labelSize = (float)Math.Max(style.MinimumFontScreenSize, style.LabelWorldFontSize * Camera.Scale);
            // The name box sits above the disc's top-left corner, lifted by its font size plus 4
            // px.
            DrawLabel(canvas, subject.Name, point.X - radius, point.Y - radius - labelSize - 4, labelSize);
        }
    }

    /// <summary>
    /// Centres text on a point: horizontally by the measured width capped at maximumWidth,
    /// vertically by half of ascent plus descent; ascent -10 and descent 3 put the baseline 3.5 px
    /// below the centre.
    /// </summary>
    private void DrawSubjectInitial(SKCanvas canvas, string text, SKPoint center, float maximumWidth, float fontSize, double opacity)
    {
        SKFont font = GetFont(fontSize);
        var width = Math.Min(font.MeasureText(text), maximumWidth);
        SKFontMetrics metrics = font.Metrics;
        _subjectTextPaint.Color = WithOpacity(SKColors.White, opacity);
        _fallbackRuns.DrawText(canvas, text, center.X - width / 2, center.Y - (metrics.Ascent + metrics.Descent) / 2, font, _subjectTextPaint, _prelude.FontFamily, _resolveFallbackFont);
    }

    /// <summary>
    /// A single point draws just one dot; each later point adds a segment from its predecessor and
    /// a dot, and only the last segment uses the head paint.
    /// </summary>
    private void DrawTrail(SKCanvas canvas)
    {
        if (_trail.Count == 0)
        {
            return;
        }

        // A reading path: small dots joined in order, the newest segment reinforced.
        SKPoint start = ToScreen(_trail[0]);
        var dotRadius = (float)(_trailDotWorldRadius * Camera.Scale);
        canvas.DrawCircle(start.X, start.Y, dotRadius, _trailDotPaint);
        var newest = _trail.Count - 1;
        for (var i = 1; i <= newest; i++)
        {
            SKPoint a = ToScreen(_trail[i - 1]);
            SKPoint b = ToScreen(_trail[i]);
            canvas.DrawLine(a.X, a.Y, b.X, b.Y, i == newest ? _trailHeadPaint : _trailPaint);
            canvas.DrawCircle(b.X, b.Y, dotRadius, _trailDotPaint);
        }
    }

    private SKPoint ToScreen(MapTrailPointSpec point)
    {
        return new SKPoint(
            (float)(point.WorldX * Camera.Scale + Camera.OffsetX),
            (float)(point.WorldY * Camera.Scale + Camera.OffsetY));
    }

    /// <summary>
    /// Draws the basemap stretched across its world rectangle in screen space, or a filled and
    /// outlined placeholder of the same size when no image is held.
    /// </summary>
    private void DrawBackground(SKCanvas canvas)
    {
        MapVisualStyle style = _palette.VisualStyle;
        // Zero or negative image dimensions fall back to the style's default world size so the
        // placeholder still has an extent.
        var worldWidth = _imageWidth > 0 ? _imageWidth : style.DefaultWorldWidth;
        var worldHeight = _imageHeight > 0 ? _imageHeight : style.DefaultWorldHeight;
        var destination = new SKRect(
            (float)Camera.OffsetX,
            (float)Camera.OffsetY,
            (float)(worldWidth * Camera.Scale + Camera.OffsetX),
            (float)(worldHeight * Camera.Scale + Camera.OffsetY));

        if (_image is not null)
        {
            canvas.DrawImage(_image, destination, _imagePaint);
            return;
        }

        _fillPaint.Color = _placeholderColor;
        canvas.DrawRect(destination, _fillPaint);
        canvas.DrawRect(destination, _placeholderPen);
    }

    /// <summary>
    /// Ten vertices alternate outer and inner radius every 36 degrees, starting at -90 degrees so
    /// the first outer tip points straight up on screen; i = 1 is the inner vertex at -54 degrees.
    /// </summary>
    private void BuildStar(float cx, float cy, float outerRadius)
    {
        var innerRadius = outerRadius * (float)_palette.VisualStyle.StarInnerRadiusRatio;
        _star.Reset();
        const int points = 10;
        for (var i = 0; i < points; i++)
        {
            var angle = Math.PI * i / (points / 2d) - Math.PI / 2;
            var radius = i % 2 == 0 ? outerRadius : innerRadius;
            var x = cx + (float)(radius * Math.Cos(angle));
            var y = cy + (float)(radius * Math.Sin(angle));
            if (i == 0)
            {
                _star.MoveTo(x, y);
            }
            else
            {
                _star.LineTo(x, y);
            }
        }
        _star.Close();
    }

    /// <summary>
    /// Draws a rounded box padded around the text, then the text with its top at originY; sizes
    /// below the minimum font size draw nothing.
    /// </summary>
    private void DrawLabel(SKCanvas canvas, string text, float originX, float originY, float fontSize)
    {
        MapVisualStyle style = _palette.VisualStyle;
        if (fontSize < style.MinimumFontScreenSize)
        {
            return;
        }
        SKFont font = GetFont(fontSize);
        SKFontMetrics metrics = font.Metrics;
        // Only the box width is capped at LabelMaximumWidth; the text run itself is passed on
        // whole.
        var textWidth = Math.Min(MeasureTextCached(text, fontSize, font), (float)style.LabelMaximumWidth);
        var textHeight = metrics.Descent - metrics.Ascent;
        var boxLeft = originX - (float)style.LabelBoxPaddingX;
        var boxTop = originY - (float)style.LabelBoxPaddingY;
        var boxRight = originX + textWidth + (float)style.LabelBoxPaddingX;
        var boxBottom = originY + textHeight + (float)style.LabelBoxPaddingY;
        _fillPaint.Color = _labelBoxColor;
        canvas.DrawRoundRect(
            new SKRect(boxLeft, boxTop, boxRight, boxBottom),
            (float)style.LabelBoxRadius, (float)style.LabelBoxRadius, _fillPaint);
        _textPaint.Color = _labelColor;
        // The baseline is originY minus the negative ascent, so originY marks the top of the
        // glyphs.
        _fallbackRuns.DrawText(canvas, text, originX, originY - metrics.Ascent, font, _textPaint, _prelude.FontFamily, _resolveFallbackFont);
    }

    /// <summary>
    /// Sizes are truncated to tenths, so 12.37 becomes 12.3, limiting the distinct fonts the cache
    /// must hold.
    /// </summary>
    private SKFont GetFont(float size)
    {
        return _fontCache.GetFont(_prelude.FontFamily, (int)(size * 10) / 10f, false);
    }

    private float MeasureTextCached(string text, float fontSize, SKFont font)
    {
        // The key truncates to tenths the same way GetFont does, so 12.37 gives 123 and one key
        // matches one cached font size.
        var key = (text, (int)(fontSize * 10));
        if (_labelWidths.TryGetValue(key, out float width))
        {
            return width;
        }
        // At the cap the whole cache is dropped rather than evicting single entries, and the new
        // width is then stored.
        if (_labelWidths.Count >= LabelWidthCacheCap)
        {
            _labelWidths.Clear();
        }
        return _labelWidths[key] = font.MeasureText(text);
    }

    private const int LabelWidthCacheCap = 256;

    /// <summary>
    /// Resolver handed to the text drawer for fallback typefaces, using the same tenth-quantized
    /// font cache.
    /// </summary>
    private SKFont GetFallbackFont(SKTypeface typeface, float size)
    {
        return _fontCache.GetFont(typeface, (int)(size * 10) / 10f);
    }

    private static SKColor Sk(Elvoro.VisualCore.Color.RgbaColor c)
    {
        return new SKColor(c.R, c.G, c.B, c.A);
    }

    /// <summary>
    /// Scales the existing alpha rather than replacing it, so alpha 200 at opacity 0.5 gives 100;
    /// the result is rounded and clamped to a byte.
    /// </summary>
    private static SKColor WithOpacity(SKColor color, double opacity)
    {
        return color.WithAlpha((byte)Math.Clamp(Math.Round(color.Alpha * opacity), 0, 255));
    }

    /// <summary>
    /// Unclamped linear interpolation; the tween path passes progress already clamped by
    /// TweenProgress.
    /// </summary>
    private static double Lerp(double from, double to, double progress)
    {
        return from + (to - from) * progress;
    }

    /// <summary>
    /// Refreshes palette-derived colours and the paints that keep them between frames; needed after
    /// every palette change.
    /// </summary>
    private void ApplyVisualStyle()
    {
        MapVisualStyle style = _palette.VisualStyle;
        _labelColor = Sk(_palette.Label);
        _labelBoxColor = Sk(_palette.LabelBox);
        _placeholderColor = Sk(_palette.Placeholder);
        _ringPaint.Color = Sk(style.MarkerRing);
        _ringPaint.StrokeWidth = (float)style.MarkerRingWidth;
        _placeholderPen.Color = Sk(style.PlaceholderOutline);
        _placeholderPen.StrokeWidth = (float)style.PlaceholderOutlineWidth;
    }

    /// <summary>
    /// Empties the retained list and refills it from the batch, reusing its storage; an empty batch
    /// clears all markers.
    /// </summary>
    private void ReplaceMarkers(IReadOnlyList<MarkerSpec> markers)
    {
        _markers.Clear();
        for (var i = 0; i < markers.Count; i++)
        {
            _markers.Add(markers[i]);
        }
    }

    private void ReplaceClusters(
        IReadOnlyList<MapClusterPlateSpec> plates,
        IReadOnlyList<MapSubjectSpec> subjects)
    {
        _clusterPlates.Clear();
        for (var i = 0; i < plates.Count; i++)
        {
            _clusterPlates.Add(plates[i]);
        }
        _subjects.Clear();
        for (var i = 0; i < subjects.Count; i++)
        {
            _subjects.Add(subjects[i]);
        }
    }

    /// <summary>
    /// Replaces the trail points and restyles the trail paints from the same message, so points and
    /// colours come from one batch.
    /// </summary>
    private void ReplaceTrail(MapTrailBatchMsg message)
    {
        _trail.Clear();
        for (var i = 0; i < message.Points.Count; i++)
        {
            _trail.Add(message.Points[i]);
        }
        _trailPaint.Color = Sk(message.Trail);
        _trailPaint.StrokeWidth = (float)message.LineScreenWidth;
        _trailHeadPaint.Color = Sk(message.Head);
        _trailHeadPaint.StrokeWidth = (float)message.HeadScreenWidth;
        _trailDotPaint.Color = Sk(message.Trail);
        _trailDotWorldRadius = message.DotWorldRadius;
    }

    /// <summary>
    /// Starts a new tween from the message's start tick; a negative duration becomes 0, which
    /// TweenProgress treats as already finished.
    /// </summary>
    private void ReplaceTween(MapTweenBatchMsg message)
    {
        _tweenSubjects.Clear();
        for (var i = 0; i < message.Subjects.Count; i++)
        {
            _tweenSubjects.Add(message.Subjects[i]);
        }
        _tweenStartTicks = message.StartTicks;
        _tweenDurationTicks = Math.Max(0, message.DurationTicks);
        // The fade window is kept above zero so the fade divisions in DrawTweenSubjects never
        // divide by zero, and at most 1 so a fade spans no more than the whole tween.
        _tweenFadeWindow = Math.Clamp(message.FadeWindow, double.Epsilon, 1d);
    }
}
