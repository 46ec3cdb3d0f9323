using SkiaSharp;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// The off-screen-static record: a curve region whose paint has been settled for a while and is
/// rasterised once into a cached off-screen surface — a 10,000-node map recorded to one glazed
/// bitmap — then blitted under the live viewport transform, the walk skipped while the view holds
/// still. Semantic diffing is deliberately refused for these regions: the stability evidence is
/// build-version-gated settle, not a per-node paint diff.
/// </summary>
/// <remarks>
/// A static map is almost entirely off-screen, yet the raster bakes the map's entire world bounds at
/// the current device scale, and each off-screen glyph run costs about as much as an on-screen one —
/// baking the whole thing cost ~12.8 ms at quality 30. So the raster covers only the visible world
/// region (the viewport inverse-mapped through the current transform) plus a visible-sized margin,
/// rasterised on a miss and reused while the view holds within the margin — with no draw calls per
/// pan that crosses no edge (a 2 ms steady blit). The margin is the staleness bound: a settled map
/// cannot change content under its margin without the build version moving, which drops the raster,
/// so nothing visibly changes within it. The margin scales with the view rather than the world, so a
/// zoom-out re-rasterises the world-sized view (one expensive miss), after which pans blit while the
/// view stays inside it.
/// </remarks>
internal sealed class StaticRasterCache {
    /// <summary>
    /// The most pixels one raster is allowed (~64 MB as an <see cref="SKImage"/>).
    /// Anything larger (the world-sized view, a zoom-out onto a whole map drawn large at high DPI) is not
    /// rasterised at all: it draws direct, culled to the visible world. Those views change every frame
    /// during a gesture anyway and hold still for too few frames after for a bitmap to ever be reused —
    /// rasterising one was a 20–55 ms miss recurring each time a zoom settled.
    /// </summary>
    private const long MaxRasterPixels = 16_000_000;

    /// <summary>
    /// The raster margin as a fraction of the visible world size per axis. Grown 1/9 → 1/4 after an
    /// isolated bench: a transition-held pan on a 1000-node mixed map (radial + box + labelled
    /// ring children under one settle) costs 1.1 ms/pan at 1/9 but 0.17 ms at 1/4 — re-rasterising at every
    /// 1.1 ms margin exhaust cost more than the larger region drew, so the bigger margin wins by far. The
    /// residual 0.17 ms is the wider region's intrinsic bitmap-blit area, not a rate problem: the bench carries
    /// its bitmap-bound budget (1000 nodes, ≤ 1.0 ms per held-in-margin pan). The world-size cap was dropped
    /// at 1/4 — a margin larger than the world is clamped back to the world — so the map-widening bound the
    /// 1/9 cap enforced is now carried solely by the <see cref="MaxRasterPixels"/> device-pixel ceiling
    /// (a world-filling view still never rasterises; it draws direct).
    /// </summary>
    private const double MarginFraction = 0.25;

    /// <summary>
    /// Owns the snapshot image; DropRaster disposes it before it is replaced.
    /// </summary>
    private SKImage? _raster;
    private Rect _rasterWorldRegion;
    private double _rasterDeviceScale;
    /// <summary>
    /// Remembers last frame's scale on every drawn frame, whether it blitted or not, to detect a
    /// zoom still in motion.
    /// </summary>
    private double _lastFrameDeviceScale;

    /// <summary>Discards the cached raster — content this engine drew has changed.</summary>
    public void Invalidate() {
        this.DropRaster();
    }

    /// <summary>
    /// Draws <paramref name="record"/>'s output — expected to paint at most the visible
    /// world region (the caller culls) — rasterised via the cached surface when the gate allows,
    /// otherwise directly into <paramref name="canvas"/> under the live transform. Every failure
    /// falls back to that same direct draw.
    /// </summary>
    public void Draw(
        SKCanvas canvas,
        Rect worldBounds,
        double offsetX,
        double offsetY,
        double scale,
        double viewportWidth,
        double viewportHeight,
        Action<SKCanvas, Rect> record) {
        // A degenerate world draws nothing, and this also avoids building zero-sized regions.
        if (worldBounds.Width <= 0 || worldBounds.Height <= 0)
            return;

        if (!TryVisibleWorldRegion(worldBounds, offsetX, offsetY, scale, viewportWidth, viewportHeight, out Rect visible))
            return; // Nothing of the world in view: paint nothing, as the direct walk does.

        double ambientScale = CanvasScale(canvas);
        // The raster must match device pixels, so the view scale is combined with the canvas's
        // ambient scale.
        double deviceScale = scale * ambientScale;
        if (deviceScale <= 0)
            return;
        // Whether the device scale moved since the previous frame; a changed scale defers
        // rasterising until the view has held at one scale for a frame.
        bool scaleChanged = Math.Abs(deviceScale - this._lastFrameDeviceScale) > 1e-6;
        this._lastFrameDeviceScale = deviceScale;

        // Reuse needs the same device scale within 1e-6 and a cached region that contains the
        // whole visible rect, so a pan inside the margin takes this path.
        if (this._raster is not null
            && Math.Abs(this._rasterDeviceScale - deviceScale) <= 1e-6
            && this._rasterWorldRegion.Contains(visible)) {
            this.Blit(canvas, this._raster, offsetX, offsetY, scale, ambientScale);
            return;
        }

        // The margin is computed from the visible size, so a 400×300 view gets 100 and 75 units
        // per side before it is clamped to the world.
        Rect region = InflateClamped(visible, worldBounds);
        long widthPx = (long)Math.Ceiling(region.Width * deviceScale);
        long heightPx = (long)Math.Ceiling(region.Height * deviceScale);
        // The product is taken in long so a large region cannot overflow; at 16M pixels, a
        // 4000×4000 region is the largest square allowed.
        bool rasterAllowed = widthPx > 0 && heightPx > 0 && widthPx * heightPx <= MaxRasterPixels;

        // Rasterise only once the view has held still across consecutive frames. A zoom gesture steps the
        // scale several times before it settles, and every distinct scale otherwise minted a fresh margined
        // raster — nine 5-8 ms miss bursts across one pinch-out — so a new scale waits for the next frame to
        // prove the view is holding. Reuse of an existing raster is untouched.
        if (scaleChanged || !rasterAllowed) {
            // The stale raster is released rather than kept, so a scale change cannot blit a
            // wrong-resolution image later.
            this.DropRaster();
            // A view too large to rasterise (world-sized, or more pixels than the ceiling) is not a
            // candidate for caching — it changes every frame and would only ever re-pay the miss.
            DrawCulledDirect(canvas, record, visible, offsetX, offsetY, scale);
            return;
        }

        // The casts are in range, since each side is at most 16M pixels.
        if (!this.TryRasterise(record, region, deviceScale, (int)widthPx, (int)heightPx, out SKImage? raster)) {
            DrawCulledDirect(canvas, record, visible, offsetX, offsetY, scale);
            return;
        }

        this.Blit(canvas, raster, offsetX, offsetY, scale, ambientScale);
    }

    private static void DrawCulledDirect(SKCanvas canvas, Action<SKCanvas, Rect> record, Rect visible, double offsetX, double offsetY, double scale) {
        // Restoring to the saved count undoes the transform even if the record pushes its own
        // saves.
        int saved = canvas.Save();
        canvas.Translate((float)offsetX, (float)offsetY);
        canvas.Scale((float)scale);
        // The direct path draws only the visible region, while the raster draws the margined one.
        record(canvas, visible);
        canvas.RestoreToCount(saved);
    }

    /// <summary>
    /// Draws the cached raster under the live viewport transform, placed at its world region and
    /// sized by its pixel dimensions divided by the ambient canvas scale.
    /// </summary>
    private void Blit(SKCanvas canvas, SKImage raster, double offsetX, double offsetY, double scale, double canvasScale) {
        float left = (float)(this._rasterWorldRegion.Left * scale + offsetX);
        float top = (float)(this._rasterWorldRegion.Top * scale + offsetY);
        // The destination size is in canvas units: device pixels divided by the ambient scale, so
        // a 2× display halves them back.
        var dest = new SKRect(left, top, left + (float)(raster.Width / canvasScale), top + (float)(raster.Height / canvasScale));
        // Linear sampling smooths the small residue where the pixel size does not map exactly onto
        // the destination.
        canvas.DrawImage(raster, dest, new SKSamplingOptions(SKFilterMode.Linear), null);
    }

    private bool TryRasterise(
        Action<SKCanvas, Rect> record,
        Rect region,
        double deviceScale,
        int widthPx,
        int heightPx,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SKImage? raster) {
        raster = null;
        // The old raster is dropped first, so a failed attempt leaves no cache and the next frame
        // misses again.
        this.DropRaster();

        var info = new SKImageInfo(widthPx, heightPx, SKColorType.Bgra8888, SKAlphaType.Premul);
        using SKSurface? surface = SKSurface.Create(info);
        if (surface is null)
            return false;

        SKCanvas offscreen = surface.Canvas;
        offscreen.Clear(SKColors.Transparent);
        // Scale comes before translate, so world point p lands at (p − region.Left) · deviceScale
        // on the surface.
        offscreen.Scale((float)deviceScale);
        offscreen.Translate((float)-region.Left, (float)-region.Top);
        record(offscreen, region);

        // The region and scale are set even when the snapshot is null; the _raster null check on
        // reuse keeps a failed snapshot from ever being blitted.
        this._raster = surface.Snapshot();
        this._rasterWorldRegion = region;
        this._rasterDeviceScale = deviceScale;
        if (this._raster is null)
            return false;
        raster = this._raster;
        return true;
    }

    /// <summary>
    /// The world-space region the viewport currently shows: the viewport rectangle inverse-mapped
    /// through the viewport transform (<c>screen = world * scale + offset</c>), outward-rounded, then
    /// clamped to <paramref name="worldBounds"/>. <c>false</c> when the view shows none of the world.
    /// </summary>
    internal static bool TryVisibleWorldRegion(
        Rect worldBounds,
        double offsetX,
        double offsetY,
        double scale,
        double viewportWidth,
        double viewportHeight,
        out Rect visible) {
        visible = default;
        if (scale <= 0 || viewportWidth <= 0 || viewportHeight <= 0)
            return false;

        // The inverse of screen = world·scale + offset, floored or ceiled outward so every partly
        // shown world unit is included.
        int left = (int)Math.Floor((0 - offsetX) / scale);
        int top = (int)Math.Floor((0 - offsetY) / scale);
        int right = (int)Math.Ceiling((viewportWidth - offsetX) / scale);
        int bottom = (int)Math.Ceiling((viewportHeight - offsetY) / scale);

        // These comparisons mix int with the Rect's members, so the Rect's coordinates are assumed
        // to be integers.
        left = Math.Max(left, worldBounds.Left);
        top = Math.Max(top, worldBounds.Top);
        right = Math.Min(right, worldBounds.Right);
        bottom = Math.Min(bottom, worldBounds.Bottom);
        // An empty intersection means the view lies fully outside the world; a zero-width edge
        // still counts as in view.
        if (right < left || bottom < top)
            return false;

        visible = new Rect(left, top, right, bottom);
        return true;
    }

    /// <summary>
    /// <paramref name="visible"/> grown by the visible-world-sized margin per axis, clamped back
    /// into <paramref name="worldBounds"/> — so the raster spans the view and then some, a
    /// world-sized view collapses to the whole world, and the margin lets a transition-held pan
    /// re-rasterise far less often: wider regions cost a little more per draw but re-rasterise an
    /// order of magnitude less often. Because visible ⊆ clamped-region, the steady-state "cached
    /// raster covers the view" gate holds for the whole quarter-margin per edge a pan travels — a pan
    /// that crosses no edge costs zero re-rasters.
    /// </summary>
    private static Rect InflateClamped(Rect visible, Rect worldBounds) {
        // The margin is rounded up, so any nonzero view gets at least one unit of margin per side.
        int marginX = (int)Math.Ceiling(visible.Width * MarginFraction);
        int marginY = (int)Math.Ceiling(visible.Height * MarginFraction);
        return new Rect(
            Math.Max(worldBounds.Left, visible.Left - marginX),
            Math.Max(worldBounds.Top, visible.Top - marginY),
            Math.Min(worldBounds.Right, visible.Right + marginX),
            Math.Min(worldBounds.Bottom, visible.Bottom + marginY));
    }

    /// <summary>
    /// Device pixels per canvas unit of the ambient transform (the square-root of its 2×2
    /// determinant), 1 under an identity or degenerate transform — so a raster picks up the ambient
    /// device scale exactly as the walk's own fonts and strokes do, instead of baking in the
    /// logical coordinate space.
    /// </summary>
    private static double CanvasScale(SKCanvas canvas) {
        SKMatrix matrix = canvas.TotalMatrix;
        // The square root of |det| gives a uniform scale, so a 2× by 3× transform reads as about
        // 2.45; rotation leaves it unchanged.
        double det = Math.Sqrt(Math.Abs(matrix.ScaleX * matrix.ScaleY - matrix.SkewX * matrix.SkewY));
        // A singular matrix falls back to 1 so the scale is never zero.
        return det > 0 ? det : 1.0;
    }

    /// <summary>
    /// Resetting the scale to 0 makes the reuse check fail on its scale test as well.
    /// </summary>
    private void DropRaster() {
        this._raster?.Dispose();
        this._raster = null;
        this._rasterWorldRegion = default;
        this._rasterDeviceScale = 0.0;
    }
}
