/*
 * Keeps a render-side copy of the workspace (items, animation recipes, bands, connectors and focus
 * bodies), fills it from messages through Handle, and draws it onto a Skia canvas in Render.
 * Handle replaces the item table, geometry and recipes on each LayoutBatchMsg and rebuilds
 * quad-tree indexes over swept bounds. Smaller messages set drag pins, hover, previews, palette or
 * effects, and invalidate the connector raster cache whenever connector pixels could change.
 * Render either blits a glide snapshot while the camera moves or draws the passes in a fixed
 * order: background section, timestamp bands, connectors, focus bodies, keyboard slot, items,
 * reason cards, promoted effects. Item positions at a given time come from ResolveRect. With a
 * cull viewport, steady connectors come from a cached raster and the rest are stroked live.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Workspace;
using Elvoro.Rendering.Workspace.Components;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using SkiaSharp;

namespace Elvoro.Rendering.Canvas.Composition.FrameModels;

/// <summary>
/// Dispose, ShouldAnimate, Render and Handle all serialize on _lifetimeGate and do nothing once
/// disposed, so messages and drawing never interleave on the shared scratch paints, paths and
/// buffers below.
/// </summary>
public sealed class WorkspaceFrameModel : IDisposable
{
    /// <summary>
    /// When set, DrawConnectors takes the live path on every frame and invalidates the raster cache
    /// each time, so every connector is stroked directly.
    /// </summary>
    internal static bool DisableConnectorCacheForTesting;
    /// <summary>
    /// Static and shared by every instance, so Dispose does not release it. Gives the space-guide
    /// paint 5-unit dashes with 5-unit gaps.
    /// </summary>
    private static readonly SKPathEffect FocusSpaceGuideDashEffect = SKPathEffect.CreateDash([5, 5], 0);
    /// <summary>
    /// Bound once in the constructor to RecordCachedConnectors and passed to _connectorCache.Draw
    /// as its recording callback.
    /// </summary>
    private readonly Action<SKCanvas, Rect> _recordCachedConnectors;
    /// <summary>
    /// Raster of steady connectors. Palette changes, a new drag pin, preview changes, content
    /// updates, cancels, resets, non-preserving batches and a finished reveal all invalidate it.
    /// </summary>
    private readonly StaticRasterCache _connectorCache = new();
    /// <summary>
    /// Only used with SaveLayer when a connection is emphasized, so the whole cached raster is
    /// dimmed at once instead of per connector.
    /// </summary>
    private readonly SKPaint _cacheDimPaint = new();
    /// <summary>
    /// Union of every connector entry's bounds, recomputed with the spatial index and reset to
    /// default when there are no connectors. It is handed to the cache as the world area it covers.
    /// </summary>
    private Rect _connectorsWorldBounds;
    /// <summary>
    /// Frame time stored by DrawConnectorsUsingCache just before the cache draw, because the
    /// recording callback only receives a canvas and a region and must resolve endpoints at the
    /// same time.
    /// </summary>
    private long _cacheNowTicks;
    /// <summary>
    /// Gates the Stopwatch timing below. DrawConnectors zeroes the Last* values at the start of
    /// each frame, and the steady and cached paths add to them per connector.
    /// </summary>
    internal static bool CaptureConnectorDrawStats;
    internal static double LastPathBuildMs, LastGradientResolveMs, LastCasingStrokeMs, LastBodyStrokeMs;
    internal static int LastConnectorDrawCount;
    /// <summary>
    /// Counts RecordCachedConnectors calls. Nothing here resets it.
    /// </summary>
    internal static int ConnectorCacheRecordInvocations;
    /// <summary>
    /// When set, TryClipStraightRun is skipped, so visible segments are stroked in full instead of
    /// being trimmed to the viewport.
    /// </summary>
    internal static bool DisableSubSegmentClippingForTesting;
    /// <summary>
    /// Base thickness in world units. ScaledThickness multiplies it by camera scale and clamps the
    /// result to the two pixel limits below.
    /// </summary>
    private const double ConnectThickness = 8;
    /// <summary>
    /// Alpha used for the dashed preview body and the default arrow body.
    /// </summary>
    private const byte ConnectAlpha = 240;
    private const double MinThicknessPx = 1;
    private const double MaxThicknessPx = 10;
    /// <summary>
    /// Both text caches are cleared wholesale once they hold this many entries.
    /// </summary>
    private const int WrappedLineCacheCap = 256;
    private const int TruncatedLabelCacheCap = 256;
    /// <summary>
    /// Two-slot scratch array that PreviewDashIntervals rewrites on every call.
    /// </summary>
    private readonly float[] _previewDashIntervals = new float[2];
    /// <summary>
    /// Bound to GetFallbackFont so that fallback runs get fonts from the same size-snapped cache as
    /// the primary font.
    /// </summary>
    private readonly Func<SKTypeface, float, SKFont> _resolveFallbackFont;
    /// <summary>
    /// Shared stroke paint for card outlines, band borders, the section divider and the insertion
    /// line. Every caller sets color and width before drawing, because the previous user's values
    /// remain.
    /// </summary>
    [AuditedCacheExemption("Blur mask filters keyed by sigma; bounded by the handful of distinct connector glow radii across zoom.")]
    private readonly SKPaint _borderPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    /// <summary>
    /// Reused rounded-rect clip for the top cap band of card borders.
    /// </summary>
    private readonly SKRoundRect _cardCapClip = new();
    /// <summary>
    /// Snapshot of recipe ids taken before a cancel-all, because CancelOne changes _recipes while
    /// the ids are walked.
    /// </summary>
    private readonly List<Guid> _cancelBuffer = [];
    /// <summary>
    /// Screen-space path from the source anchor through the source segments only.
    /// ConnectorCardReached measures it to find where the reason card sits along the line.
    /// </summary>
    private readonly SKPath _connectorCardPrefixPath = new();
    private readonly SKPathMeasure _connectorPathMeasure = new();
    private readonly SKPath _connectorRevealPath = new();
    /// <summary>
    /// Main scratch path. BuildConnectorPath and BuildWorldConnectorPaths fill it,
    /// TrimConnectorPath rewrites it, and DrawDirectionTriangle overwrites it, so a connector body
    /// must be stroked before its arrow is drawn.
    /// </summary>
    private readonly SKPath _connPath = new();
    /// <summary>
    /// Holds a single gradient sub-run, or the stroked outline used as a clip while a connector
    /// grows.
    /// </summary>
    private readonly SKPath _gradientSegmentPath = new();
    private readonly SKColor[] _gradientSegmentColors = new SKColor[2];
    /// <summary>
    /// Item id to pinned world rect during a drag. ResolveRect uses it ahead of recipes. Any batch
    /// clears it.
    /// </summary>
    [AuditedCacheExemption("Drag pins, cleared on every batch and by drop; never outlives a gesture.")]
    private readonly Dictionary<Guid, Rect> _dragOverrides = new();
    /// <summary>
    /// Only scene-kind items that exist when the settle message arrives are stored here.
    /// </summary>
    [AuditedCacheExemption("Post-commit scene-settle item targets, replaced atomically by one message and cleared after settling.")]
    private readonly Dictionary<Guid, SceneSettleItemTarget> _sceneSettleItemTargets = new();
    private readonly List<SceneSettleBlankTarget> _sceneSettleBlankTargets = [];
    /// <summary>
    /// Reused list returned by BuildSceneSettleBlankFrame and overwritten on its next call.
    /// </summary>
    private readonly List<Rect> _sceneSettleBlankFrame = [];
    /// <summary>
    /// Per-item visual effects (drag, hover, promotion). Items it promotes are left out of the
    /// normal item pass and drawn last.
    /// </summary>
    private readonly ItemEffectStack<Guid> _effects = new();
    private readonly FallbackTextDrawer.RunCache _fallbackRuns = new();
    private readonly SKPaint _fillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    /// <summary>
    /// Font cache with capacity 128, keyed by family, snapped size and weight, or by typeface.
    /// </summary>
    private readonly SkiaFontCache _fonts = new(128);
    /// <summary>
    /// Reused list that BuildFrame returns. Callers see the same instance, which the next
    /// BuildFrame call refills.
    /// </summary>
    private readonly List<FrameItem> _frame = [];
    /// <summary>
    /// Filled from the "drag" effect channel on each reason-card pass, to dim and outline cards
    /// being dragged.
    /// </summary>
    private readonly List<Guid> _draggedConnectionIds = [];
    /// <summary>
    /// Mutable Item objects keep their identity across batches. ApplyBatch updates existing ones in
    /// place and drops ids that a batch leaves out.
    /// </summary>
    [AuditedCacheExemption("Render-side item table, reconciled by full-batch replace (ApplyBatch prunes absentees).")]
    private readonly Dictionary<Guid, Item> _items = new();
    /// <summary>
    /// Indexed by SweptBounds instead of committed bounds, so an item animating along a recipe
    /// stays findable anywhere along its path.
    /// </summary>
    private QuadTree<Item> _itemIndex = QuadTree<Item>.Empty(item => item.SweptBounds);
    private readonly List<Item> _itemIndexBuildBuffer = [];
    private readonly List<Item> _visibleItemsBuffer = [];
    /// <summary>
    /// Band headers indexed by their swept header rect. Each entry's Index is the band's position
    /// in the geometry list.
    /// </summary>
    private QuadTree<GeometrySpatialEntry<TimestampBand>> _bandIndex = QuadTree<GeometrySpatialEntry<TimestampBand>>.Empty(e => e.Bounds);
    private readonly List<GeometrySpatialEntry<TimestampBand>> _bandEntries = [];
    private readonly List<GeometrySpatialEntry<TimestampBand>> _visibleBandsBuffer = [];
    /// <summary>
    /// Holds several entries per connector (card, each curve, sometimes the whole sweep). A query
    /// can return one connector many times, and PrepareConnectorCandidates removes the duplicates.
    /// </summary>
    private QuadTree<ConnectorSpatialEntry> _connectorSegmentIndex = QuadTree<ConnectorSpatialEntry>.Empty(entry => entry.Bounds);
    /// <summary>
    /// One entry per connector in geometry order. This is the unculled candidate list, and its
    /// Index fixes draw order.
    /// </summary>
    private readonly List<GeometrySpatialEntry<ConnectorSpec>> _connectorEntries = [];
    private readonly List<ConnectorSpatialEntry> _connectorSegmentEntries = [];
    private readonly List<ConnectorSpatialEntry> _visibleConnectorSegmentsBuffer = [];
    private readonly List<GeometrySpatialEntry<ConnectorSpec>> _visibleConnectorsBuffer = [];
    /// <summary>
    /// Connection ids already added during the current candidate query, used to drop duplicate
    /// segment hits.
    /// </summary>
    private readonly HashSet<Guid> _visibleConnectorIds = [];
    private QuadTree<GeometrySpatialEntry<FocusBodySpec>> _focusBodyIndex = QuadTree<GeometrySpatialEntry<FocusBodySpec>>.Empty(e => e.Bounds);
    private readonly List<GeometrySpatialEntry<FocusBodySpec>> _focusBodyEntries = [];
    private readonly List<GeometrySpatialEntry<FocusBodySpec>> _visibleFocusBodiesBuffer = [];
    /// <summary>
    /// Recipe id to union of the recipe's From and To rects, filled before items are updated
    /// because SweptBoundsOf reads it.
    /// </summary>
    [AuditedCacheExemption("Batch-scope scratch, cleared and refilled at the start of every ApplyBatch.")]
    private readonly Dictionary<Guid, Rect> _recipeSweepById = new();
    private readonly SKPaint _picturePaint = new() { IsAntialias = true };
    /// <summary>
    /// Owns the suspended flag, viewport size, render scaling and camera. HandleCommon gets each
    /// message before this class's own switch.
    /// </summary>
    private readonly FrameMessagePrelude _prelude = new();
    private readonly List<Guid> _promotedBuffer = [];
    /// <summary>
    /// Lock taken by Dispose, ShouldAnimate, Render and Handle. It is a Monitor lock, so
    /// ShouldAnimate can re-enter it from Render on the same thread.
    /// </summary>
    private readonly object _lifetimeGate = new();
    private readonly RecipeSet _recipes = new();
    private readonly List<Guid> _removeBuffer = [];
    /// <summary>
    /// Ids present in the batch being applied, used to find items to remove.
    /// </summary>
    private readonly HashSet<Guid> _seen = [];
    /// <summary>
    /// Connection ids from the previous batch. Comparing a new batch against it yields
    /// _newConnectionIds.
    /// </summary>
    private readonly HashSet<Guid> _knownConnectionIds = [];
    /// <summary>
    /// Connections that first appeared in the latest batch. Their reason cards stay hidden until
    /// the reveal stroke reaches them.
    /// </summary>
    private readonly HashSet<Guid> _newConnectionIds = [];
    private readonly SKPaint _spaceGuidePaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1,
        PathEffect = FocusSpaceGuideDashEffect
    };
    private readonly SKPaint _strokePaint = new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Butt, StrokeJoin = SKStrokeJoin.Round
    };
    private readonly SKPaint _textPaint = new() { IsAntialias = true };
    /// <summary>
    /// False while the latest batch carries a connector reveal whose end has not yet triggered a
    /// cache invalidation. Render flips it back after invalidating once.
    /// </summary>
    private bool _connectorRevealCacheSettled = true;
    /// <summary>
    /// Empty geometry (no bands, bodies or connectors, no section or reveal) until the first batch
    /// and after a reset.
    /// </summary>
    private WorkspaceFrameGeometry _geometry = new([], [], [], null, null);
    /// <summary>
    /// Camera scale at the last snapshot capture. The blit divides by it, so it starts at 1 rather
    /// than 0.
    /// </summary>
    private double _glideSnapshotScale = 1.0;
    [AuditedCacheExemption("Wrapped reason-card lines keyed by (text, quantized size, quantized width, line budget); cleared wholesale at its cap — bounded by visible reason cards times zoom buckets, never per frame.")]
    private readonly Dictionary<(string Text, int SizeBucket, int WidthBucket, int Lines), List<string>>
        _wrappedReasonLines = new();
    [AuditedCacheExemption("Single-line label truncations keyed by the raw source text; cleared wholesale at its cap — bounded by distinct over-length labels visible at once, never per frame.")]
    private readonly Dictionary<string, string> _truncatedLabels = new();

    /// <summary>
    /// Rect is the world rect resolved for the frame time. Native is the committed bounds the
    /// pictures were recorded at. DrawItem scales the pictures from Native to Rect.
    /// </summary>
    public readonly record struct FrameItem(
        Guid Id,
        WorkspacePictureRole Kind,
        Rect Rect,
        double Opacity,
        SKPicture? Picture,
        int Version,
        Rect Native,
        IReadOnlyList<SceneSlice> Slices,
        SKPicture? Text = null,
        SKPicture? SummaryText = null,
        RgbaColor? Outline = null);

    /// <summary>
    /// The body scales per axis while text uses the smaller of the two, so glyphs never stretch.
    /// ClipText is set when the resolved rect is narrower or shorter than native.
    /// </summary>
    public readonly record struct ItemDrawScale(float BodyScaleX, float BodyScaleY, float TextScale, bool ClipText);

    /// <summary>
    /// Render-side record of one laid-out item. Every field is overwritten from the batch payload,
    /// except that cancels change Bounds and content updates change the pictures.
    /// </summary>
    private sealed class Item
    {
        public Guid Id;
        public Rect Bounds;
        /// <summary>
        /// Committed bounds unioned with any active recipe trajectory. Only the spatial indexes use
        /// it.
        /// </summary>
        public Rect SweptBounds;
        public WorkspacePictureRole Kind;
        public RgbaColor? Outline;
        public SKPicture? Picture;
        public IReadOnlyList<SceneSlice>? Slices;
        public SKPicture? Text;
        public SKPicture? SummaryText;
        public int Version;
    }

    /// <summary>
    /// Spatial wrapper around a geometry spec. Index is the spec's position in its source list:
    /// band stripe colours rotate by it and connector candidates are sorted by it. Focus bodies
    /// keep the default 0.
    /// </summary>
    private sealed class GeometrySpatialEntry<TSpec> where TSpec : struct
    {
        public readonly Rect Bounds;
        public readonly TSpec Spec;
        public readonly int Index;

        public GeometrySpatialEntry(Rect bounds, TSpec spec, int index = 0)
        {
            Bounds = bounds;
            Spec = spec;
            Index = index;
        }
    }

    /// <summary>
    /// One piece of a connector's spatial footprint (its card, one curve, or the full sweep),
    /// pointing back to the shared connector entry.
    /// </summary>
    private sealed class ConnectorSpatialEntry
    {
        public readonly Rect Bounds;
        public readonly GeometrySpatialEntry<ConnectorSpec> Connector;

        public ConnectorSpatialEntry(Rect bounds, GeometrySpatialEntry<ConnectorSpec> connector)
        {
            Bounds = bounds;
            Connector = connector;
        }
    }

    public WorkspaceFrameModel()
    {
        _recordCachedConnectors = RecordCachedConnectors;
        _resolveFallbackFont = GetFallbackFont;
    }

    /// <summary>
    /// Safe to call more than once: the flag is checked under the lock, and from then on the locked
    /// entry points return early.
    /// </summary>
    public void Dispose()
    {
        lock (_lifetimeGate)
        {
            if (_disposed) return;
            _disposed = true;
            _borderPaint.Dispose();
            _cacheDimPaint.Dispose();
            _cardCapClip.Dispose();
            _connectorCache.Invalidate();
            _connectorCardPrefixPath.Dispose();
            _connectorPathMeasure.Dispose();
            _connectorRevealPath.Dispose();
            _connPath.Dispose();
            _gradientSegmentPath.Dispose();
            _effects.Dispose();
            _fallbackRuns.Clear();
            _fillPaint.Dispose();
            _fonts.Dispose();
            _glideSnapshot?.Dispose();
            _glideSnapshot = null;
            _picturePaint.Dispose();
            _spaceGuidePaint.Dispose();
            _strokePaint.Dispose();
            _textPaint.Dispose();
        }
    }

    public bool Suspended => _prelude.Suspended;
    public int ItemCount => _items.Count;
    public int RecipeCount => _recipes.Count;
    public int SceneSettleItemTargetCount => _sceneSettleItemTargets.Count;
    public int SceneSettleBlankTargetCount => _sceneSettleBlankTargets.Count;
    public int EffectChannelCount => _effects.ChannelCount;
    /// <summary>
    /// Null when there is no keyboard cursor or it has no empty slot; Handle stores the cursor only
    /// when it has one.
    /// </summary>
    public Rect? KeyboardCursorEmptySlot => _keyboardCursor?.EmptySlotWorld;
    public Guid? HoverId { get; private set; }

    public int ConnectorCount => _geometry.Connectors.Count;
    public int BandCount => _geometry.Bands.Count;

    /// <summary>
    /// Resolved world rectangle of a timestamp's committed header — animated or
    /// static, whichever this model is drawing at <paramref name="nowTicks"/> —
    /// or null when that timestamp has no header in the current render geometry.
    /// </summary>
    public Rect? ResolveTimestampHeader(Guid timestampId, long nowTicks)
    {
        // Linear scan for the first band with that id. A header under an active recipe resolves to
        // its animated rect, and any other header to its committed HeaderWorld.
        for (int i = 0; i < _geometry.Bands.Count; i++)
        {
            var band = _geometry.Bands[i];
            if (!band.Id.Equals(timestampId)) continue;
            return _recipes.Resolve(band.Id, band.HeaderWorld, nowTicks, out _);
        }

        return null;
    }

    /// <summary>
    /// True while any time-driven visual is still moving: item effects, the empty-slot grow-in, a
    /// connector reveal, a scene settle, or an active recipe.
    /// </summary>
    public bool ShouldAnimate(long nowTicks)
    {
        lock (_lifetimeGate)
        {
            if (_disposed || _prelude.Suspended) return false;
            if (_effects.ShouldAnimate(nowTicks)) return true;
            // The grow-in counts as animating only within its fixed duration after the batch that
            // started it.
            if (_emptySlotGrowActive && nowTicks < _emptySlotGrowStartTicks + RenderClock.FromMilliseconds(WorkspaceRenderConstants.FocusEmptySlotGrowInDurationMs))
                return true;
            if (_geometry.ConnectorReveal is { } reveal && reveal.ConnectionIds.Count > 0 && nowTicks < reveal.StartTicks + reveal.DurationTicks)
                return true;
            // Not a pure query: once a settle has expired, SceneSettleIsActive also clears all
            // settle targets.
            if (SceneSettleIsActive(nowTicks)) return true;
            return _recipes.AnyActive(nowTicks);
        }
    }

    /// <summary>
    /// Records the frame time in _lastNow, which band drawing and cancels reuse as "now".
    /// </summary>
    public void Render(SKCanvas canvas, long nowTicks)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        lock (_lifetimeGate)
        {
            if (_disposed || _prelude.Suspended) return;
            _lastNow = nowTicks;
            // A successful blit ends the frame, so the reveal-settle check and snapshot capture
            // below only run on real draws.
            if (TryDrawGlideSnapshot(canvas, nowTicks)) return;
            // During a reveal, revealing connectors are left out of the cache and drawn live. Once
            // the reveal is over, one invalidation lets the next cache recording include them.
            if (!_connectorRevealCacheSettled && _geometry.ConnectorReveal is { } settledReveal &&
                nowTicks >= settledReveal.StartTicks + settledReveal.DurationTicks)
            {
                _connectorCache.Invalidate();
                _connectorRevealCacheSettled = true;
            }
            // Null when the viewport or scale is not positive. The passes then draw everything and
            // connectors skip the cache.
            var cullViewport = CurrentCullViewport(_prelude.Width, _prelude.Height);
            DrawFullFramePasses(canvas, nowTicks, cullViewport, _prelude.Width, _prelude.Height);
            // Runs after every real draw. It refreshes the snapshot while the camera animates and
            // drops it otherwise.
            CaptureGlideSnapshotAfterRealDraw(nowTicks);
        }
    }

    /// <summary>Draws every pass the full (non-glide) frame draws, against the
    /// camera/viewport/caches currently bound as instance state. Preserves the
    /// normal screen pass bit-for-bit; also renders a larger off-screen
    /// snapshot window by temporarily retargeting the same state.</summary>
    private void DrawFullFramePasses(SKCanvas canvas, long nowTicks, Rect? cullViewport, double viewportWidth, double viewportHeight)
    {
        // Stored so that the cached connector draw sizes itself to this pass's target, which the
        // glide capture makes larger than the screen.
        _activeViewportWidth = viewportWidth;
        _activeViewportHeight = viewportHeight;
        DrawBackgroundSection(canvas, cullViewport);
        DrawTimestampBands(canvas, nowTicks, cullViewport);
        // Items are resolved before connectors but drawn after them, so connectors and focus
        // bodies sit below the item pictures.
        var prepared = BuildFrame(nowTicks, cullViewport);
        // Reason cards reuse this list later. The cached connector path refills it for the same
        // viewport after recording the cache.
        var preparedConnectors = PrepareConnectorCandidates(cullViewport);
        DrawConnectors(canvas, nowTicks, cullViewport, preparedConnectors);
        DrawFocusBodies(canvas, nowTicks, cullViewport);
        DrawKeyboardCursorEmptySlot(canvas, cullViewport);
        bool anyEffects = _effects.HasTargets;
        // Without any effect targets each item is drawn bare. Otherwise promoted items are skipped
        // here, and the others get below and above effect layers around their picture.
        for (int i = 0; i < prepared.Count; i++)
        {
            var frameItem = prepared[i];
            if (!anyEffects)
            {
                DrawItem(canvas, frameItem);
                continue;
            }
            if (_effects.IsPromoted(frameItem.Id)) continue;
            var rect = Camera.ScreenRect(frameItem.Rect);
            _effects.DrawBelow(canvas, frameItem.Id, rect, nowTicks);
            DrawItem(canvas, frameItem);
            _effects.DrawAbove(canvas, frameItem.Id, rect, nowTicks);
        }

        DrawReasonScenes(canvas, nowTicks, cullViewport, preparedConnectors);
        DrawPromotedEffects(canvas, nowTicks, cullViewport);
    }

    /// <summary>
    /// Maps a picture recorded at native size onto the resolved rect on screen. For example, eval
    /// 200×100, native 100×100, scale 2 gives body 4×2, text 2, no clip; eval 50×100 at scale 1
    /// gives body 0.5×1, text 0.5, clip. A native side of 0 is treated as 1.
    /// </summary>
    public static ItemDrawScale ComputeDrawScale(Rect evalRect, Rect native, double cameraScale)
    {
        float screenScale = (float)cameraScale;
        int nativeW = Math.Max(1, native.Width);
        int nativeH = Math.Max(1, native.Height);
        float bodyScaleX = (float)evalRect.Width / nativeW * screenScale;
        float bodyScaleY = (float)evalRect.Height / nativeH * screenScale;
        bool clipText = evalRect.Width < native.Width || evalRect.Height < native.Height;
        return new ItemDrawScale(bodyScaleX, bodyScaleY, Math.Min(bodyScaleX, bodyScaleY), clipText);
    }

    /// <summary>
    /// Draws an item's body picture, its text pictures, then a scene border, all positioned at the
    /// item's screen top-left.
    /// </summary>
    private void DrawItem(SKCanvas canvas, FrameItem f)
    {
        float screenScale = (float)Camera.Scale;
        float screenLeft = (float)(f.Rect.Left * Camera.Scale + Camera.OffsetX);
        float screenTop = (float)(f.Rect.Top * Camera.Scale + Camera.OffsetY);
        var drawScale = ComputeDrawScale(f.Rect, f.Native, Camera.Scale);
        float bodyScaleX = drawScale.BodyScaleX;
        float bodyScaleY = drawScale.BodyScaleY;
        SKPaint? opacityPaint = null;
        // Near-opaque items draw with no paint at all. Otherwise the shared picture paint carries
        // the alpha, e.g. opacity 0.5 gives alpha 127.
        if (f.Opacity < 0.999)
        {
            _picturePaint.Color = new SKColor(255, 255, 255, (byte)(f.Opacity * 255));
            opacityPaint = _picturePaint;
        }
        if (f.Picture != null)
        {
            var matrix = SKMatrix.CreateScaleTranslation(bodyScaleX, bodyScaleY, screenLeft, screenTop);
            canvas.DrawPicture(f.Picture, ref matrix, opacityPaint);
        }

        // Text pictures recorded by the engine, scaled by the item's text
        // factor. Scene text fades against a 15 px reference size, others 24.
        if (f.Text != null)
        {
            DrawTextPicture(canvas, f, drawScale, f.Text, f.Kind == WorkspacePictureRole.Scene ? 15 : 24, opacityPaint, screenLeft, screenTop, screenScale);
        }

        // Summary text fades against its own 12 px reference size.
        if (f.SummaryText != null)
        {
            DrawTextPicture(canvas, f, drawScale, f.SummaryText, 12, opacityPaint, screenLeft, screenTop, screenScale);
        }

        // Only scene items get a border, and only after a palette has arrived.
        if (f.Kind == WorkspacePictureRole.Scene && _palette is { } pal)
        {
            DrawSceneBorder(canvas, f, screenLeft, screenTop, screenScale, pal);
        }
    }

    /// <summary>
    /// Fades text by its effective on-screen size (reference size times text scale), skips it when
    /// fully faded, and then draws it through slices, a clip, or directly.
    /// </summary>
    private void DrawTextPicture(
        SKCanvas canvas, FrameItem item, ItemDrawScale drawScale, SKPicture picture,
        double referenceFontSize, SKPaint? opacityPaint, float screenLeft, float screenTop, float cameraScale)
    {
        float textScale = drawScale.TextScale;
        float fade = LodFadeOpacity((float)(referenceFontSize * textScale));
        if (fade <= 0) return;
        SKPaint? paint = opacityPaint;
        // Item opacity and LOD fade multiply. A result below 0.999 recolours the shared picture
        // paint.
        double combined = item.Opacity * fade;
        if (combined < 0.999)
        {
            _picturePaint.Color = new SKColor(255, 255, 255, (byte)(combined * 255));
            paint = _picturePaint;
        }
        // Text uses one uniform scale anchored at the item's screen origin, unlike the body's
        // per-axis scale.
        var matrix = SKMatrix.CreateScaleTranslation(textScale, textScale, screenLeft, screenTop);
        IReadOnlyList<SceneSlice>? slices = item.Slices;
        // Slices win over ClipText: sliced items are always drawn as clipped bands, whatever the
        // size relationship.
        if (slices is { Count: > 0 })
        {
            DrawSplitText(canvas, item, slices, picture, matrix, paint, screenLeft, screenTop, cameraScale);
            return;
        }

        if (drawScale.ClipText)
        {
            // Scale the captured draw, but hide any fragment that extends
            // past the slot instead of stretching or flooding it.
            canvas.Save();
            canvas.ClipRect(new SKRect(screenLeft, screenTop,
                    screenLeft + item.Rect.Width * cameraScale,
                    screenTop + item.Rect.Height * cameraScale),
                SKClipOperation.Intersect, antialias: false);
            canvas.DrawPicture(picture, ref matrix, paint);
            canvas.Restore();
            return;
        }

        canvas.DrawPicture(picture, ref matrix, paint);
    }

    /// <summary>
    /// Draws one row's text as independent horizontal bands over its committed
    /// final slices: an item spanning a static seam gets two bands, never a
    /// temporary rect or parent clip.
    /// </summary>
    private void DrawSplitText(
        SKCanvas canvas, FrameItem f, IReadOnlyList<SceneSlice> slices, SKPicture text,
        SKMatrix textMatrix, SKPaint? paint, float screenLeft, float screenTop, float scale)
    {
        // Each slice's fractions map onto the item's screen width. On a 200 px item, fractions 0
        // to 0.5 clip to the left 100 px, and an empty or reversed slice is skipped.
        float screenWidth = f.Rect.Width * scale;
        float screenBottom = screenTop + f.Rect.Height * scale;
        for (int si = 0; si < slices.Count; si++)
        {
            float left = screenLeft + slices[si].FracLeft * screenWidth;
            float right = screenLeft + slices[si].FracRight * screenWidth;
            if (right <= left) continue;
            canvas.Save();
            canvas.ClipRect(new SKRect(left, screenTop, right, screenBottom),
                SKClipOperation.Intersect, antialias: false);
            canvas.DrawPicture(text, ref textMatrix, paint);
            canvas.Restore();
        }
    }

    /// <summary>
    /// The border width scales with the camera, and the alpha comes from the item outline or the
    /// palette's scene border.
    /// </summary>
    private void DrawSceneBorder(SKCanvas canvas, FrameItem f, float screenLeft, float screenTop, float scale, WorkspacePaletteSnapshot pal)
    {
        float width = f.Rect.Width * scale;
        float height = f.Rect.Height * scale;
        float radius = (float)(6 * scale); // matches the card's Radius = 6 in world px
        RgbaColor accent = f.Outline ?? pal.SceneBorder;
        float baseWidth = (float)(pal.SceneBorderWidth * scale);
        // Near-opaque values snap to exactly 1 so that borders of fully shown items keep the
        // accent's own alpha.
        double opacity = f.Opacity >= 0.999 ? 1.0 : f.Opacity;

        // Slice-split borders (scene items): one perimeter per horizontal
        // band. Items without slices keep one full-width border.
        if (f.Slices is { Count: > 0 } slices)
        {
            for (int i = 0; i < slices.Count; i++)
            {
                float sliceLeft = screenLeft + slices[i].FracLeft * width;
                float sliceRight = screenLeft + slices[i].FracRight * width;
                if (sliceRight > sliceLeft)
                    DrawAsymmetricCardBorder(canvas,
                        new SKRect(sliceLeft, screenTop, sliceRight, screenTop + height),
                        accent, baseWidth, radius, opacity);
            }
            return;
        }

        DrawAsymmetricCardBorder(canvas, new SKRect(screenLeft, screenTop, screenLeft + width, screenTop + height),
            accent, baseWidth, radius, opacity);
    }

    /// <summary>
    /// Shared by scene borders and reason cards. The accent alpha is multiplied by opacity, and the
    /// cap band is 3.5 times the stroke width, so a 2 px border gets a 7 px top band.
    /// </summary>
    private void DrawAsymmetricCardBorder(
        SKCanvas canvas, SKRect rect, RgbaColor accent, float baseWidth, float radius, double opacity)
    {
        // Outline the card, then fill a cap band along its top edge clipped
        // to the card's rounded shape.
        byte alpha = (byte)(accent.A * opacity);
        var skAccent = new SKColor(accent.R, accent.G, accent.B, alpha);
        _borderPaint.Color = skAccent;
        _borderPaint.StrokeWidth = baseWidth;
        canvas.DrawRoundRect(rect, radius, radius, _borderPaint);

        float capSize = baseWidth * 3.5f;
        canvas.Save();
        _cardCapClip.SetRect(rect, radius, radius);
        // Clipping to the rounded rect keeps the square cap band inside the card's rounded top
        // corners.
        canvas.ClipRoundRect(_cardCapClip, SKClipOperation.Intersect, antialias: true);
        _fillPaint.Color = skAccent;
        canvas.DrawRect(new SKRect(rect.Left, rect.Top, rect.Right, rect.Top + capSize), _fillPaint);
        canvas.Restore();
    }

    private Rect? CurrentCullViewport() => CurrentCullViewport(_prelude.Width, _prelude.Height);

    private Rect? CurrentCullViewport(double width, double height)
    {
        // Returns null for a zero-size viewport or non-positive scale. RectVisible treats null as
        // "everything visible".
        if (width <= 0 || height <= 0 || Camera.Scale <= 0) return null;
        return WorldViewport.FromScreen(width, height, Camera.OffsetX, Camera.OffsetY, Camera.Scale, WorkspaceRenderConstants.WorkspaceViewportCullMarginScreenPx);
    }

    /// <summary>
    /// With no viewport every rect counts as visible. Otherwise a rect must overlap the cull rect.
    /// </summary>
    private static bool RectVisible(Rect rect, Rect? cullViewport)
        => cullViewport is not { } cull || rect.Overlaps(cull);

    /// <summary>
    /// Draws the section's header wash, top divider and bold label when the section exists and
    /// overlaps the view.
    /// </summary>
    private void DrawBackgroundSection(SKCanvas canvas, Rect? cullViewport)
    {
        if (_geometry.BackgroundSection is not { } section || !RectVisible(section.WorldRect, cullViewport)) return;
        var screen = Camera.ScreenRect(section.WorldRect);
        // The header is 48 world units tall on screen, but never runs below the section's own
        // bottom.
        double headerBottom = Math.Min(screen.Bottom, screen.Top + 48 * Camera.Scale);
        _fillPaint.Color = WithAlpha(Sk(section.Divider), WorkspaceRenderConstants.BackgroundSectionWashOpacity);
        canvas.DrawRect(new SKRect(screen.Left, screen.Top, screen.Right, (float)headerBottom), _fillPaint);
        _borderPaint.Color = Sk(section.Divider);
        _borderPaint.StrokeWidth = 1;
        canvas.DrawLine(screen.Left, screen.Top, screen.Right, screen.Top, _borderPaint);
        float labelScale = WorkspaceRenderConstants.BackgroundSectionLabelScale(Camera.Scale);
        DrawLabel(canvas, section.Text, screen.Left, screen.Top, (float)(16 * labelScale), Sk(section.Label),
            (float)(12 * labelScale), screen.Right, (float)headerBottom, bold: true, centerVertically: true);
    }

    /// <summary>
    /// Draws each visible timestamp header: fill, left colour stripe, label, then border, wrapped
    /// in effect layers when the band opts in.
    /// </summary>
    private void DrawTimestampBands(SKCanvas canvas, long nowTicks, Rect? cullViewport)
    {
        var pal = _palette;
        if (pal == null || _geometry.Bands.Count == 0) return;
        float fontSize = (float)(WorkspaceRenderConstants.TimestampLabelFontSize * Camera.Scale);
        bool anyEffects = _effects.HasTargets;
        IReadOnlyList<GeometrySpatialEntry<TimestampBand>> entries;
        // The index narrows bands by swept header rect, and each is then checked again against its
        // resolved rect below.
        if (cullViewport is { } cull)
        {
            _bandIndex.Query(cull, _visibleBandsBuffer);
            entries = _visibleBandsBuffer;
        }
        else
        {
            entries = _bandEntries;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var band = entry.Spec;
            // Uses _lastNow rather than nowTicks. Render sets both to the same value before this
            // pass.
            var world = _recipes.Resolve(band.Id, band.HeaderWorld, _lastNow, out double opacity);
            if (!RectVisible(world, cullViewport)) continue;
            // Effects apply only to bands that opt in, and then also scale the band's opacity.
            bool withEffects = band.ShowEffects && anyEffects;
            var screen = Camera.ScreenRect(world);
            if (withEffects)
            {
                opacity *= _effects.OpacityOf(band.Id);
                _effects.DrawBelow(canvas, band.Id, screen, nowTicks);
            }

            RgbaColor fill = band.Fill ?? pal.TimestampHeaderFill;
            RgbaColor border = band.Border ?? pal.TimestampHeaderBorder;
            RgbaColor label = band.Label ?? pal.LabelFor(fill);
            _fillPaint.Color = WithAlpha(Sk(fill), opacity);
            canvas.DrawRect(screen, _fillPaint);

            var rotation = WorkspaceColorRotation.BodyColors;
            // A band with its own border colour gets a stripe in that colour. Otherwise the stripe
            // cycles through the body colours by band index: with 5 colours, band 7 uses colour 2.
            bool customBorder = band.Border is { } explicitBorder && explicitBorder != pal.TimestampHeaderBorder;
            RgbaColor stripe = customBorder || rotation.Count == 0 ? border : rotation[entry.Index % rotation.Count];
            float stripeWidth = (float)(WorkspaceRenderConstants.TimestampHeaderLeftEdgeWorldWidth * Camera.Scale);
            // The stripe is made opaque first, so only the band opacity sets its alpha.
            _fillPaint.Color = WithAlpha(Sk(stripe).WithAlpha(255), opacity);
            canvas.DrawRect(new SKRect(screen.Left, screen.Top, screen.Left + stripeWidth, screen.Bottom), _fillPaint);

            DrawLabel(canvas, band.Text, screen.Left, screen.Top, fontSize, WithAlpha(Sk(label), opacity),
                stripeWidth + 6, screen.Right, screen.Bottom, bold: true, centerVertically: true);
            _borderPaint.Color = WithAlpha(Sk(border), opacity);
            _borderPaint.StrokeWidth = (float)(3 * Camera.Scale);
            canvas.DrawRect(screen, _borderPaint);
            if (withEffects)
                _effects.DrawAbove(canvas, band.Id, screen, nowTicks);
        }
    }

    /// <summary>
    /// Multiplies the colour's existing alpha rather than replacing it. Alpha 200 at opacity 0.5
    /// gives 100, and results are clamped to 0–255.
    /// </summary>
    private static SKColor WithAlpha(SKColor color, double opacity)
        => color.WithAlpha((byte)Math.Clamp(color.Alpha * opacity, 0, 255));

    /// <summary>
    /// For each visible focus body this draws space guides, the centre rail, committed empty-slot
    /// bars and any settle-animated blanks. Everything is shifted from the focus item's native rect
    /// to its resolved rect.
    /// </summary>
    private void DrawFocusBodies(SKCanvas canvas, long nowTicks, Rect? cullViewport)
    {
        var pal = _palette;
        if (pal == null || _geometry.FocusBodies.Count == 0) return;
        SKColor slotFill = Sk(pal.EmptySlotFill);
        SKColor slotOutline = Sk(pal.EmptySlotOutline);
        SKColor slotGlow = Sk(pal.EmptySlotOutline, WorkspaceRenderConstants.FocusEmptySlotBarGlowAlpha);
        bool anyEffects = _effects.HasTargets;
        IReadOnlyList<GeometrySpatialEntry<FocusBodySpec>> entries;
        if (cullViewport is { } cull)
        {
            _focusBodyIndex.Query(cull, _visibleFocusBodiesBuffer);
            entries = _visibleFocusBodiesBuffer;
        }
        else
        {
            entries = _focusBodyEntries;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            var body = entries[i].Spec;
            // Bodies whose focus item is missing or not a focus header are skipped.
            if (!TryResolveFocusRect(body.FocusId, nowTicks, out var focus, out var native)) continue;
            if (focus.Width <= 0 || !RectVisible(focus, cullViewport)) continue;
            double opacity = anyEffects ? _effects.OpacityOf(body.FocusId) : 1.0;
            SKColor rail = Sk(body.RailColor ?? pal.FocusFill);
            // The rail is centred between the header's top pad and its bottom, 16 units tall with
            // the bottom edge inclusive. If top plus pad is 40 and bottom is 100, the rail spans
            // 62 to 77.
            double railTop = (focus.Top + WorkspaceGeometry.SceneTopPad + focus.Bottom) / 2.0 - 8;
            double railBottom = railTop + 16 - 1;
            DrawSpaceGuides(canvas, body.SpaceBounds, focus, native, opacity, cullViewport);
            _fillPaint.Color = WithAlpha(rail, opacity);
            canvas.DrawRect(Camera.ScreenRect(new Rect(focus.Left, (int)railTop, focus.Right, (int)railBottom)), _fillPaint);

            // Bars and space bounds are stored in native coordinates. This offset moves them with
            // an animating focus header.
            int dx = focus.Left - native.Left;
            int dy = focus.Top - native.Top;
            for (int b = 0; b < body.EmptyBars.Count; b++)
            {
                var bar = body.EmptyBars[b];
                // A committed bar that a settle target is already animating into place is skipped,
                // so it isn't drawn twice.
                if (SceneSettleOwnsCommittedBlank(body.FocusId, bar.Rect)) continue;
                DrawEmptySlotBar(canvas, bar, dx, dy, nowTicks, slotFill, slotOutline, slotGlow, opacity, cullViewport);
            }

            // Settle blanks for this focus are drawn at their animated rect. They don't grow in.
            for (int s = 0; s < _sceneSettleBlankTargets.Count; s++)
            {
                var target = _sceneSettleBlankTargets[s];
                if (target.FocusId != body.FocusId) continue;
                var blank = ResolveSceneSettleBlankRect(target, nowTicks);
                DrawEmptySlotBar(canvas, new EmptySlotBarSpec(blank, false), dx, dy, nowTicks,
                    slotFill, slotOutline, slotGlow, opacity, cullViewport);
            }
        }
    }

    /// <summary>
    /// Draws selection glow and chrome around the keyboard cursor's empty slot once the palette has
    /// supplied the effect spec.
    /// </summary>
    private void DrawKeyboardCursorEmptySlot(SKCanvas canvas, Rect? cullViewport)
    {
        if (_keyboardCursor?.EmptySlotWorld is not { } slot) return;
        if (_keyboardCursorEffectSpec is not { } spec || !RectVisible(slot, cullViewport)) return;
        var screen = Camera.ScreenRect(slot);
        if (screen.Width <= 0 || screen.Height <= 0) return;
        _effects.DrawGlow(canvas, screen, spec, 1f);
        _effects.DrawChrome(canvas, screen, spec, 1f);
    }

    /// <summary>
    /// Collapse targets are excluded because they shrink an old blank. Any other mode ends at
    /// ToWorld, so a matching committed bar is already covered.
    /// </summary>
    private bool SceneSettleOwnsCommittedBlank(Guid focusId, Rect committedRect)
    {
        for (int i = 0; i < _sceneSettleBlankTargets.Count; i++)
        {
            var target = _sceneSettleBlankTargets[i];
            if (target.Mode != SceneSettleBlankMode.Collapse && target.FocusId == focusId && target.ToWorld == committedRect)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The glow and outline appear only at detail LOD, while the fill always draws. The outline
    /// reads the palette with a null-forgiving access, relying on callers that return early when it
    /// is null.
    /// </summary>
    private void DrawEmptySlotBar(
        SKCanvas canvas, EmptySlotBarSpec bar, int dx, int dy, long nowTicks,
        SKColor fill, SKColor outline, SKColor glow, double opacity, Rect? cullViewport)
    {
        var world = new Rect(bar.Rect.Left + dx, bar.Rect.Top + dy, bar.Rect.Right + dx, bar.Rect.Bottom + dy);
        if (!RectVisible(world, cullViewport)) return;
        var screen = Camera.ScreenRect(world);
        if (screen.Width <= 0 || screen.Height <= 0) return;
        if (bar.GrowIn)
            screen = GrowFromCenter(screen, EmptySlotGrowProgress(nowTicks));
        float radius = (float)(WorkspaceRenderConstants.FocusEmptySlotBarCornerRadius * Camera.Scale);
        if (Lod.ShouldDrawDetail(Camera.Scale))
        {
            _fillPaint.Color = WithAlpha(glow, opacity);
            float spread = (float)(WorkspaceRenderConstants.FocusEmptySlotBarGlowSpread * Camera.Scale);
            var glowRect = screen;
            glowRect.Inflate(spread, spread);
            canvas.DrawRoundRect(glowRect, radius, radius, _fillPaint);
        }

        _fillPaint.Color = WithAlpha(fill, opacity);
        canvas.DrawRoundRect(screen, radius, radius, _fillPaint);
        if (Lod.ShouldDrawDetail(Camera.Scale))
        {
            _borderPaint.Color = WithAlpha(outline, opacity);
            _borderPaint.StrokeWidth = (float)_palette!.EmptySlotOutlineWidth;
            canvas.DrawRoundRect(screen, radius, radius, _borderPaint);
        }
    }

    /// <summary>
    /// Smoothstep of the clamped linear fraction: t 0.25 gives 0.15625 and t 0.5 gives 0.5. Before
    /// the start or without a grow it clamps to 0 or 1.
    /// </summary>
    private double EmptySlotGrowProgress(long nowTicks)
    {
        double t = Math.Clamp(RenderClock.ToMilliseconds(nowTicks - _emptySlotGrowStartTicks) / WorkspaceRenderConstants.FocusEmptySlotGrowInDurationMs, 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Width only: a 100 px bar at progress 0.5 becomes 50 px centred on the same midpoint.
    /// </summary>
    private static SKRect GrowFromCenter(SKRect rect, double progress)
    {
        float centerX = (rect.Left + rect.Right) / 2;
        float halfWidth = rect.Width * (float)progress / 2;
        return new SKRect(centerX - halfWidth, rect.Top, centerX + halfWidth, rect.Bottom);
    }

    /// <summary>
    /// ApplyBatch uses this to decide whether to restart the grow-in clock for the new geometry.
    /// </summary>
    private static bool HasGrowingEmptySlotBars(WorkspaceFrameGeometry geometry)
    {
        for (int i = 0; i < geometry.FocusBodies.Count; i++)
        {
            var bars = geometry.FocusBodies[i].EmptyBars;
            for (int b = 0; b < bars.Count; b++)
            {
                if (bars[b].GrowIn) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Draws two dashed vertical lines per space bound, at its left and right edges, shifted from
    /// native to resolved focus coordinates and faded with the body.
    /// </summary>
    private void DrawSpaceGuides(
        SKCanvas canvas, IReadOnlyList<Rect> spaceBounds, Rect focusRect, Rect nativeFocusRect,
        double opacity, Rect? cullViewport)
    {
        if (spaceBounds.Count == 0 || Camera.Scale <= 0 || !Lod.ShouldDrawDetail(Camera.Scale)) return;
        int dx = focusRect.Left - nativeFocusRect.Left;
        int dy = focusRect.Top - nativeFocusRect.Top;
        _spaceGuidePaint.Color = WithAlpha(Sk(_palette?.SpaceGuide ?? RgbaColors.White), opacity);
        for (int i = 0; i < spaceBounds.Count; i++)
        {
            var space = spaceBounds[i];
            int left = space.Left + dx;
            int right = space.Right + dx;
            int top = space.Top + dy;
            int bottom = space.Bottom + dy;
            DrawFocusSpaceGuide(canvas, left, top, bottom, cullViewport);
            DrawFocusSpaceGuide(canvas, right, top, bottom, cullViewport);
        }
    }

    /// <summary>
    /// A zero-width line would fail a rect overlap test, so the x position and vertical span are
    /// compared against the cull rect directly.
    /// </summary>
    private void DrawFocusSpaceGuide(SKCanvas canvas, double worldX, double worldTop, double worldBottom, Rect? cullViewport)
    {
        if (cullViewport is { } cull &&
            (worldX < cull.Left || worldX > cull.Right || worldBottom < cull.Top || worldTop > cull.Bottom))
            return;
        var top = Camera.ScreenPoint(new PointD(worldX, worldTop));
        var bottom = Camera.ScreenPoint(new PointD(worldX, worldBottom));
        canvas.DrawLine(top, bottom, _spaceGuidePaint);
    }

    /// <summary>
    /// Draws one reason card per visible connector, skipping the connector being previewed,
    /// connectors whose endpoints don't resolve, and new connectors whose reveal stroke hasn't
    /// reached the card yet.
    /// </summary>
    private void DrawReasonScenes(
        SKCanvas canvas,
        long nowTicks,
        Rect? cullViewport,
        IReadOnlyList<GeometrySpatialEntry<ConnectorSpec>>? candidates)
    {
        var pal = _palette;
        if (pal == null || _geometry.Connectors.Count == 0) return;
        _effects.IdsOn("drag", _draggedConnectionIds);
        var dragSpec = _effects.SpecOf("drag");
        // The null-forgiving access rests on PrepareConnectorCandidates, which returns a list on
        // both of its branches.
        for (int i = 0; i < candidates!.Count; i++)
        {
            var conn = candidates[i].Spec;
            if (_connectionPreview?.Connector?.ConnectionId == conn.ConnectionId) continue;
            if (!TryResolveFocusRect(conn.FromId, nowTicks, out var from, out _)) continue;
            if (!TryResolveFocusRect(conn.ToId, nowTicks, out var to, out _)) continue;
            // A card under an active settling recipe is always shown. Otherwise a card first seen
            // in this batch waits for the reveal.
            if (!IsReasonCardSettling(conn.ConnectionId, nowTicks)
                && _newConnectionIds.Contains(conn.ConnectionId)
                && !ConnectorCardReached(conn, from, to, nowTicks))
                continue;

            var card = _recipes.Resolve(conn.ConnectionId, conn.Path.ReasonCardWorld, nowTicks, out double cardOpacity);
            if (!RectVisible(card, cullViewport)) continue;
            double opacity = cardOpacity;
            // Dragged cards take the drag spec's item opacity and get its glow and chrome. The
            // emphasized connection gets hover chrome as well.
            bool dragged = dragSpec != null && _draggedConnectionIds.Contains(conn.ConnectionId);
            if (dragged)
                opacity *= dragSpec!.ItemOpacity;
            var screen = DrawReasonCard(canvas, conn, card, pal, opacity);
            if (dragged)
            {
                _effects.DrawGlow(canvas, screen, dragSpec!, 1f);
                _effects.DrawChrome(canvas, screen, dragSpec!, 1f);
            }

            if (conn.ConnectionId == EmphasizedConnectionId && _effects.SpecOf("hover") is { } hoverSpec)
            {
                _effects.DrawGlow(canvas, screen, hoverSpec, 1f);
                _effects.DrawChrome(canvas, screen, hoverSpec, 1f);
            }
        }

        // The reorder insertion line is drawn after every card so that it stays on top of them.
        DrawReasonCardReorderInsertionLine(canvas);
    }

    /// <summary>
    /// Fills and borders the card in screen space, then switches the canvas to world units and
    /// wraps the reason text at 11 world px with 18 px padding and 3 lines. Fading uses the
    /// on-screen size 11 × scale.
    /// </summary>
    private SKRect DrawReasonCard(SKCanvas canvas, ConnectorSpec connector, Rect world, WorkspacePaletteSnapshot palette, double opacity)
    {
        var screen = Camera.ScreenRect(world);
        if (screen.Width <= 0) return screen;
        float radius = (float)(6 * Camera.Scale);
        _fillPaint.Color = WithAlpha(Sk(palette.SceneFill), opacity);
        canvas.DrawRoundRect(screen, radius, radius, _fillPaint);
        DrawAsymmetricCardBorder(canvas, screen, connector.FromColor, (float)(palette.SceneBorderWidth * Camera.Scale), radius, opacity);
        int saveCount = canvas.Save();
        canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
        canvas.Scale((float)Camera.Scale);
        DrawWrappedLabel(canvas, connector.Reason,
            new SKRect(world.Left, world.Top, world.Right, world.Bottom),
            11, WithAlpha(Sk(palette.SceneLabel), opacity), 18, 3, (float)(11 * Camera.Scale));
        canvas.RestoreToCount(saveCount);
        return screen;
    }

    /// <summary>
    /// Compares how much of the full path the reveal has drawn with the length from the source to
    /// the card. With a 300 px path, a 120 px source prefix and progress 0.5, 150 ≥ 120, so the
    /// card is reached.
    /// </summary>
    private bool ConnectorCardReached(ConnectorSpec connector, Rect from, Rect to, long nowTicks)
    {
        double progress = ConnectorRevealProgress(connector.ConnectionId, nowTicks);
        if (progress >= 1.0) return true;
        if (progress <= 0) return false;
        var path = connector.Path;
        var anchors = BuildConnectorPath(from, connector, path);
        // BuildConnectorPath has just filled _connPath in screen space, so both lengths measured
        // here are in the same units.
        _connectorPathMeasure.SetPath(_connPath, forceClosed: false);
        float totalLength = _connectorPathMeasure.Length;
        // A path of zero length counts as reached, so the card is never hidden indefinitely.
        if (totalLength <= 0) return true;

        _connectorCardPrefixPath.Reset();
        _connectorCardPrefixPath.MoveTo(Camera.ScreenPoint(anchors.Source));
        for (int i = 0; i < path.SourceSegments.Count; i++)
        {
            var seg = path.SourceSegments[i];
            _connectorCardPrefixPath.CubicTo(
                Camera.ScreenPoint(new PointD(seg.Control1X, seg.Control1Y)),
                Camera.ScreenPoint(new PointD(seg.Control2X, seg.Control2Y)),
                Camera.ScreenPoint(new PointD(seg.EndX, seg.EndY)));
        }

        _connectorPathMeasure.SetPath(_connectorCardPrefixPath, forceClosed: false);
        return totalLength * progress >= _connectorPathMeasure.Length;
    }

    /// <summary>
    /// Promoted items are drawn after the reason cards so they appear above everything else, using
    /// their effect-adjusted rect and effect opacity. Promoted focus headers also get the palette's
    /// focus border.
    /// </summary>
    private void DrawPromotedEffects(SKCanvas canvas, long nowTicks, Rect? cullViewport)
    {
        if (!_effects.HasTargets) return;
        _effects.GetPromoted(_promotedBuffer);
        if (_promotedBuffer.Count == 0) return;
        for (int i = 0; i < _promotedBuffer.Count; i++)
        {
            var id = _promotedBuffer[i];
            if (!_items.TryGetValue(id, out var item)) continue;
            var world = _effects.AdjustRect(id, ResolveRect(id, item, nowTicks, out double opacity));
            if (!RectVisible(world, cullViewport)) continue;
            var screen = Camera.ScreenRect(world);
            _effects.DrawBelow(canvas, id, screen, nowTicks);
            var frameItem = new FrameItem(id, item.Kind, world, opacity * _effects.OpacityOf(id), item.Picture,
                item.Version, item.Bounds, item.Slices, item.Text, item.SummaryText, item.Outline);
            DrawItem(canvas, frameItem);
            if (item.Kind == WorkspacePictureRole.FocusHeader && _palette is { } pal)
            {
                _borderPaint.Color = Sk(pal.FocusBorder);
                _borderPaint.StrokeWidth = (float)pal.FocusBorderWidth;
                canvas.DrawRect(screen, _borderPaint);
            }

            _effects.DrawAbove(canvas, id, screen, nowTicks);
        }
    }

    /// <summary>
    /// Unculled frame of every item, for callers outside the render pass.
    /// </summary>
    public IReadOnlyList<FrameItem> BuildFrame(long nowTicks) => BuildFrame(nowTicks, null);

    /// <summary>
    /// The same frame limited to the current viewport plus its margin.
    /// </summary>
    public IReadOnlyList<FrameItem> BuildVisibleFrame(long nowTicks) => BuildFrame(nowTicks, CurrentCullViewport());

    /// <summary>
    /// Builds the list of items to draw, focus headers first and then scenes, so scenes draw above
    /// headers.
    /// </summary>
    private IReadOnlyList<FrameItem> BuildFrame(long nowTicks, Rect? cullViewport)
    {
        _lastNow = nowTicks;
        _frame.Clear();
        List<Item>? candidates = null;
        // During a scene settle, items move between rects that their swept bounds don't include,
        // so the index is bypassed and every item is scanned.
        if (cullViewport is { } cull && _sceneSettleItemTargets.Count == 0)
        {
            _itemIndex.Query(cull, _visibleItemsBuffer);
            candidates = _visibleItemsBuffer;
        }

        AppendKind(WorkspacePictureRole.FocusHeader, nowTicks, cullViewport, candidates);
        AppendKind(WorkspacePictureRole.Scene, nowTicks, cullViewport, candidates);
        return _frame;
    }

    /// <summary>
    /// Called once per kind. It walks the candidate list or the whole table and keeps only items of
    /// that kind.
    /// </summary>
    private void AppendKind(WorkspacePictureRole kind, long nowTicks, Rect? cullViewport, List<Item>? candidates)
    {
        if (candidates != null)
        {
            for (int i = 0; i < candidates.Count; i++)
                AppendItem(candidates[i], kind, nowTicks, cullViewport);
            return;
        }

        foreach (var item in _items.Values)
            AppendItem(item, kind, nowTicks, cullViewport);
    }

    private void AppendItem(Item item, WorkspacePictureRole kind, long nowTicks, Rect? cullViewport)
    {
        if (item.Kind != kind) return;
        var rect = ResolveRect(item.Id, item, nowTicks, out double opacity);
        if (!RectVisible(rect, cullViewport)) return;
        if (_effects.HasTargets)
            opacity *= _effects.OpacityOf(item.Id);
        _frame.Add(new FrameItem(item.Id, kind, rect, opacity, item.Picture, item.Version, item.Bounds,
            item.Slices, item.Text, item.SummaryText, item.Outline));
    }

    /// <summary>
    /// Resolves an item's world rect in priority order: settle target, drag pin, active recipe,
    /// committed bounds. The first three give opacity 1, and only recipes can fade.
    /// </summary>
    private Rect ResolveRect(Guid id, Item item, long nowTicks, out double opacity)
    {
        if (_sceneSettleItemTargets.Count > 0 && _sceneSettleItemTargets.TryGetValue(id, out var settleTarget))
        {
            opacity = 1.0;
            return ResolveSceneSettleRect(settleTarget.FromWorld, settleTarget.ToWorld, nowTicks);
        }

        if (_dragOverrides.Count > 0 && _dragOverrides.TryGetValue(id, out var dragged))
        {
            opacity = 1.0;
            return dragged;
        }

        if (_recipes.Count == 0)
        {
            opacity = 1.0;
            return item.Bounds;
        }

        return _recipes.Resolve(id, item.Bounds, nowTicks, out opacity);
    }

    /// <summary>
    /// Animated rects of all settle blanks at the given time, in the reused list.
    /// </summary>
    public IReadOnlyList<Rect> BuildSceneSettleBlankFrame(long nowTicks)
    {
        _sceneSettleBlankFrame.Clear();
        for (int i = 0; i < _sceneSettleBlankTargets.Count; i++)
            _sceneSettleBlankFrame.Add(ResolveSceneSettleBlankRect(_sceneSettleBlankTargets[i], nowTicks));
        return _sceneSettleBlankFrame;
    }

    private Rect ResolveSceneSettleRect(Rect from, Rect to, long nowTicks)
        => AnimMath.Lerp(from, to, SceneSettleProgress(nowTicks));

    /// <summary>
    /// Collapse shrinks from FromWorld to a zero-width line at its centre. Grow expands from the
    /// centre line of ToWorld. Any other mode moves from FromWorld to ToWorld.
    /// </summary>
    private Rect ResolveSceneSettleBlankRect(SceneSettleBlankTarget target, long nowTicks)
    {
        double progress = SceneSettleProgress(nowTicks);
        return target.Mode switch
        {
            SceneSettleBlankMode.Collapse => AnimMath.Lerp(target.FromWorld, CollapsedBlankRect(target.FromWorld), progress),
            SceneSettleBlankMode.Grow => AnimMath.Lerp(CollapsedBlankRect(target.ToWorld), target.ToWorld, progress),
            _ => AnimMath.Lerp(target.FromWorld, target.ToWorld, progress),
        };
    }

    /// <summary>
    /// Ease-out cubic of the elapsed fraction. With no settle or a non-positive duration it reports
    /// 1, i.e. finished.
    /// </summary>
    private double SceneSettleProgress(long nowTicks)
    {
        var settle = _sceneSettle;
        if (settle == null || settle.DurationTicks <= 0) return 1.0;
        return AnimMath.EaseOutCubic(Math.Clamp((double)(nowTicks - settle.StartTicks) / settle.DurationTicks, 0, 1));
    }

    /// <summary>
    /// Integer centre, so a blank from 101 to 200 collapses to x 150.
    /// </summary>
    private static Rect CollapsedBlankRect(Rect rect)
    {
        int centerX = (rect.Left + rect.Right) / 2;
        return new Rect(centerX, rect.Top, centerX, rect.Bottom);
    }

    /// <summary>
    /// An expired or zero-length settle is cleared here, so later frames stop using its targets.
    /// </summary>
    private bool SceneSettleIsActive(long nowTicks)
    {
        var settle = _sceneSettle;
        if (settle == null) return false;
        if (settle.DurationTicks > 0 && nowTicks < settle.StartTicks + settle.DurationTicks) return true;
        ClearSceneSettle();
        return false;
    }

    /// <summary>
    /// Only focus-header items count as connector endpoints and focus bodies. Any other id fails
    /// with default rects.
    /// </summary>
    private bool TryResolveFocusRect(Guid id, long nowTicks, out Rect rect, out Rect native)
    {
        if (_items.TryGetValue(id, out var item) && item.Kind == WorkspacePictureRole.FocusHeader)
        {
            rect = ResolveRect(id, item, nowTicks, out _);
            native = item.Bounds;
            return true;
        }

        rect = default;
        native = default;
        return false;
    }

    /// <summary>
    /// Indexes the dictionary directly, so the id must be present: a missing id throws
    /// KeyNotFoundException. Cache recording only reaches it for connectors whose endpoints are in
    /// the item table.
    /// </summary>
    private (Rect Rect, Rect Native) ResolveConnectorFocusRect(Guid id, long nowTicks)
    {
        var item = _items[id];
        return (ResolveRect(id, item, nowTicks, out _), item.Bounds);
    }

    private void MarkGlideSnapshotContentDirty() => _glideSnapshotContentDirty = true;

    /// <summary>
    /// Stretches the last full-frame snapshot to the current camera. With ratio r = scale /
    /// snapshotScale, the snapshot's origin lands at offset − snapshotOffset × r. A snapshot at
    /// offset 60, scale 1 seen at offset 40, scale 2 is drawn from x −80 and twice as wide.
    /// </summary>
    private bool TryDrawGlideSnapshot(SKCanvas canvas, long nowTicks)
    {
        if (!WorkspaceRenderConstants.GlideSnapshotBlitEnabled) return false;
        var snapshot = _glideSnapshot;
        if (snapshot == null) return false;
        bool sameViewport = _prelude.Width == _glideSnapshotViewportWidth && _prelude.Height == _glideSnapshotViewportHeight;
        // Whether to blit is left to GlideSnapshotPolicy. The ShouldAnimate call re-enters the
        // lifetime lock, which a Monitor allows on the same thread.
        if (!GlideSnapshotPolicy.ShouldBlit(Camera.IsAnimating, ShouldAnimate(nowTicks), _glideSnapshotContentDirty,
                true, sameViewport, _glideSnapshotScale, Camera.Scale, WorkspaceRenderConstants.GlideSnapshotRecaptureScaleRatioThreshold))
            return false;

        double ratio = _glideSnapshotScale > 0 ? Camera.Scale / _glideSnapshotScale : 1.0;
        float left = (float)(Camera.OffsetX - _glideSnapshotOffsetX * ratio);
        float top = (float)(Camera.OffsetY - _glideSnapshotOffsetY * ratio);
        var dest = new SKRect(left, top,
            left + (float)(_glideSnapshotWindowWidth * ratio),
            top + (float)(_glideSnapshotWindowHeight * ratio));
        canvas.DrawImage(snapshot, dest, new SKSamplingOptions(SKFilterMode.Linear), null);
        return true;
    }

    /// <summary>
    /// Renders an oversized frame offscreen while the camera animates. The window is the viewport
    /// times the overscan factor, centred by shifting the camera offset by half the excess, then
    /// restored. An 800×600 viewport with a factor of 1.5 gives a 1200×900 window shifted by 200
    /// and 150.
    /// </summary>
    private void CaptureGlideSnapshotAfterRealDraw(long nowTicks)
    {
        // A real draw just happened, so the content now matches whatever snapshot this call
        // leaves.
        _glideSnapshotContentDirty = false;
        if (!WorkspaceRenderConstants.GlideSnapshotBlitEnabled || !Camera.IsAnimating)
        {
            DropGlideSnapshot();
            return;
        }

        double viewportWidth = _prelude.Width;
        double viewportHeight = _prelude.Height;
        double renderScaling = _prelude.RenderScaling;
        if (viewportWidth <= 0 || viewportHeight <= 0 || renderScaling <= 0)
        {
            DropGlideSnapshot();
            return;
        }

        double windowWidth = viewportWidth * WorkspaceRenderConstants.GlideSnapshotOverscanFactor;
        double windowHeight = viewportHeight * WorkspaceRenderConstants.GlideSnapshotOverscanFactor;
        int pixelWidth = (int)Math.Ceiling(windowWidth * renderScaling);
        int pixelHeight = (int)Math.Ceiling(windowHeight * renderScaling);
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            DropGlideSnapshot();
            return;
        }

        // Allocates a premultiplied BGRA surface at device pixels. A null surface, for example
        // when allocation fails, just drops the snapshot.
        using var surface = SKSurface.Create(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (surface == null)
        {
            DropGlideSnapshot();
            return;
        }

        double marginX = (windowWidth - viewportWidth) / 2;
        double marginY = (windowHeight - viewportHeight) / 2;
        double snapshotOffsetX = Camera.OffsetX + marginX;
        double snapshotOffsetY = Camera.OffsetY + marginY;
        double snapshotScale = Camera.Scale;
        double savedOffsetX = Camera.OffsetX;
        double savedOffsetY = Camera.OffsetY;
        double savedScale = Camera.Scale;
        bool animating = Camera.IsAnimating;
        var snapshotCanvas = surface.Canvas;
        snapshotCanvas.Clear(SKColors.Transparent);
        // The window size is in viewport units, so the canvas is scaled by render scaling to fill
        // the device-pixel surface.
        snapshotCanvas.Scale((float)renderScaling);
        try
        {
            // The shifted camera goes through the normal camera message path. The finally block
            // restores the real camera even if drawing throws, because later frames and blits read
            // it.
            _prelude.Camera.Apply(new CameraMsg(snapshotOffsetX, snapshotOffsetY, snapshotScale, animating));
            var snapshotCull = CurrentCullViewport(windowWidth, windowHeight);
            DrawFullFramePasses(snapshotCanvas, nowTicks, snapshotCull, windowWidth, windowHeight);
        }
        finally
        {
            _prelude.Camera.Apply(new CameraMsg(savedOffsetX, savedOffsetY, savedScale, animating));
        }

        // The old snapshot is disposed only after a new one was rendered successfully.
        _glideSnapshot?.Dispose();
        _glideSnapshot = surface.Snapshot();
        _glideSnapshotOffsetX = snapshotOffsetX;
        _glideSnapshotOffsetY = snapshotOffsetY;
        _glideSnapshotScale = snapshotScale;
        _glideSnapshotWindowWidth = windowWidth;
        _glideSnapshotWindowHeight = windowHeight;
        _glideSnapshotViewportWidth = viewportWidth;
        _glideSnapshotViewportHeight = viewportHeight;
    }

    private void DropGlideSnapshot()
    {
        _glideSnapshot?.Dispose();
        _glideSnapshot = null;
    }

    /// <summary>
    /// Returns true when the message was consumed. Every message except a camera move marks the
    /// snapshot stale before dispatch, so the next frame redraws for real.
    /// </summary>
    public bool Handle(object message)
    {
        lock (_lifetimeGate)
        {
            if (_disposed) return false;
            if (message is not CameraMsg) MarkGlideSnapshotContentDirty();
            if (_prelude.HandleCommon(message)) return true;
            switch (message)
            {
                case WorkspacePaletteMsg paletteMsg:
                    // Wrapped lines depend on measured widths, so a font family change clears
                    // them. Truncated labels are cut by character count and are kept.
                    if (!string.Equals(_palette?.FontFamily ?? string.Empty, paletteMsg.Snapshot.FontFamily, StringComparison.Ordinal))
                        _wrappedReasonLines.Clear();
                    _palette = paletteMsg.Snapshot;
                    _keyboardCursorEffectSpec = WorkspaceEffectSpecs.Selection(paletteMsg.Snapshot.HoverAccent);
                    _connectorCache.Invalidate();
                    return true;
                case LayoutBatchMsg batch:
                    ApplyBatch(batch);
                    return true;
                case ContentUpdateMsg update:
                    ApplyContentUpdate(update);
                    return true;
                case CancelTransitionsMsg cancel:
                    ApplyCancel(cancel);
                    return true;
                case DragPositionMsg drag:
                    // Only the first pin for an id invalidates the cache. From then on connectors
                    // touching that item are ineligible and drawn live, so further moves don't
                    // change the raster.
                    if (!_dragOverrides.ContainsKey(drag.Id))
                        _connectorCache.Invalidate();
                    _dragOverrides[drag.Id] = drag.Rect;
                    return true;
                case WorkspaceSceneSettleMsg settle:
                    ApplySceneSettle(settle);
                    return true;
                case ConnectionPreviewMsg preview:
                    // A preview message without a connector clears the preview.
                    _connectionPreview = preview.Connector.HasValue ? preview : null;
                    _connectorCache.Invalidate();
                    return true;
                case ReasonCardReorderInsertionMsg insertion:
                    _reasonCardInsertion = insertion.InsertionY.HasValue ? insertion : null;
                    return true;
                case WorkspaceKeyboardCursorMsg cursor:
                    _keyboardCursor = cursor.EmptySlotWorld.HasValue ? cursor : null;
                    return true;
                case HoverMsg hover:
                    ApplyHover(hover);
                    return true;
                case ConnectorSelectionMsg selection:
                    _selectedConnectionId = selection.ConnectionId;
                    return true;
                case ItemEffectsMsg effects:
                    _effects.Set(effects, RenderClock.NowTicks);
                    return true;
                // Drops all layout, animation, interaction and index state and returns the model
                // to its freshly constructed state, keeping palette and caches of fonts and text.
                case ResetMsg:
                    _items.Clear();
                    _recipes.Clear();
                    _dragOverrides.Clear();
                    ClearSceneSettle();
                    _geometry = new([], [], [], null, null);
                    _knownConnectionIds.Clear();
                    _newConnectionIds.Clear();
                    _connectorRevealCacheSettled = true;
                    _connectionPreview = null;
                    _reasonCardInsertion = null;
                    _keyboardCursor = null;
                    _effects.Clear();
                    _emptySlotGrowActive = false;
                    HoverId = null;
                    _hoverConnectionId = null;
                    _selectedConnectionId = null;
                    ResetSpatialIndex();
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Time of the last Render or BuildFrame. Cancels snap recipes at this time, and bands resolve
    /// with it.
    /// </summary>
    private long _lastNow;
    private double _activeViewportWidth;
    private double _activeViewportHeight;
    /// <summary>
    /// Set by ApplyBatch when the new geometry has grow-in bars. The grow-in runs for a fixed
    /// duration from this time.
    /// </summary>
    private long _emptySlotGrowStartTicks;
    private bool _emptySlotGrowActive;
    private ConnectionPreviewMsg? _connectionPreview;
    private ReasonCardReorderInsertionMsg? _reasonCardInsertion;
    private WorkspaceKeyboardCursorMsg? _keyboardCursor;
    private ItemEffectSpec? _keyboardCursorEffectSpec;
    private WorkspaceSceneSettleMsg? _sceneSettle;
    private Guid? _hoverConnectionId;
    private Guid? _selectedConnectionId;
    private WorkspacePaletteSnapshot? _palette;
    private bool _disposed;
    private SKImage? _glideSnapshot;
    private double _glideSnapshotOffsetX;
    private double _glideSnapshotOffsetY;
    private double _glideSnapshotWindowWidth;
    private double _glideSnapshotWindowHeight;
    private double _glideSnapshotViewportWidth;
    private double _glideSnapshotViewportHeight;
    private bool _glideSnapshotContentDirty;

    /// <summary>
    /// While any connection is hovered or selected, the whole cached raster drops to the context
    /// opacity, and the emphasized one is drawn live at full strength.
    /// </summary>
    private byte ComputeCacheBlitOpacity()
    {
        return EmphasizedConnectionId.HasValue
            ? WorkspaceRenderConstants.FocusConnectContextOpacity
            : (byte)255;
    }

    /// <summary>
    /// A connector can come from the raster only when it is fully revealed, not previewed, not
    /// under a settling recipe, and neither endpoint is dragged or moved by a recipe. Any of these
    /// would make the recorded pixels stale.
    /// </summary>
    private bool IsConnectorCacheEligible(ConnectorSpec conn, long nowTicks)
    {
        if (IsReasonCardSettling(conn.ConnectionId, nowTicks)) return false;
        if (_connectionPreview?.Connector?.ConnectionId == conn.ConnectionId) return false;
        if (_dragOverrides.ContainsKey(conn.FromId) || _dragOverrides.ContainsKey(conn.ToId))
            return false;
        if (_recipes.Contains(conn.FromId) || _recipes.Contains(conn.ToId))
            return false;
        if (ConnectorRevealProgress(conn.ConnectionId, nowTicks) < 1.0)
            return false;
        return true;
    }

    /// <summary>
    /// Draws every eligible connector in the cache region at full opacity, using the same
    /// world-unit helpers as the live steady path runs under the camera transform. Arrows are left
    /// out and drawn live by the caller.
    /// </summary>
    private void RecordCachedConnectors(SKCanvas canvas, Rect cullRegion)
    {
        ConnectorCacheRecordInvocations++;
        // Refills the shared candidate buffer for the cache region, which can differ from the
        // viewport. The caller refills it again afterwards.
        var prepared = PrepareConnectorCandidates(cullRegion);
        var pal = _palette;
        if (prepared == null || pal == null) return;
        long now = _cacheNowTicks;
        double scale = Camera.Scale;
        if (scale <= 0) return;
        float stabilityPx = ComposedTapThicknessPx(scale);
        RgbaColor canvasBg = pal.CanvasBackground;

        for (int i = 0; i < prepared.Count; i++)
        {
            var conn = prepared[i].Spec;
            if (!IsConnectorCacheEligible(conn, now)) continue;

            var path = conn.Path;
            var fromWorld = ResolveConnectorFocusRect(conn.FromId, now).Rect;
            var toWorld = ResolveConnectorFocusRect(conn.ToId, now).Rect;
            var anchors = ReasonCardGeometry.ComputeComposedConnectorAnchors(fromWorld, conn.Index, conn.Count, path.ReasonCardWorld);

            if (CaptureConnectorDrawStats) LastConnectorDrawCount++;

            // The corner cap is a fixed pixel radius, converted to world units at the current
            // scale, so rounding looks the same at every zoom.
            double cornerWorldRadius = WorkspaceRenderConstants.ConnectorCornerRadiusCapPx / scale;
            var sourceSegments = ApplyCornerRadiusCap(path.SourceSegments, cornerWorldRadius);
            var targetSegments = ApplyCornerRadiusCap(path.TargetSegments, cornerWorldRadius);

            long pathStart = CaptureConnectorDrawStats ? Stopwatch.GetTimestamp() : 0;
            BuildWorldConnectorPaths(path, anchors, cullRegion, sourceSegments, targetSegments);
            if (CaptureConnectorDrawStats) LastPathBuildMs += TicksToMs(Stopwatch.GetTimestamp() - pathStart);

            // A path left with no extent after culling is skipped.
            if (IsDegeneratePointPath(_connPath))
                continue;

            byte fullOpacity = 255;

            DrawWorldConnectorCasing(canvas, _connPath, canvasBg, stabilityPx, fullOpacity, scale);

            long resolveStart = CaptureConnectorDrawStats ? Stopwatch.GetTimestamp() : 0;
            // Matching end colours need a single solid stroke. Otherwise the body is stroked
            // segment by segment with local gradients.
            if (conn.FromColor == conn.ToColor)
            {
                DrawWorldConnectorSolidBody(canvas, _connPath, conn.FromColor, stabilityPx, fullOpacity, scale);
            }
            else
            {
                DrawWorldConnectorGradientBody(canvas, path, anchors, cullRegion, conn.FromColor, conn.ToColor,
                    stabilityPx, fullOpacity, scale, sourceSegments, targetSegments);
            }

            if (CaptureConnectorDrawStats) LastGradientResolveMs += TicksToMs(Stopwatch.GetTimestamp() - resolveStart);
        }
    }

    /// <summary>
    /// Empty input gives the default rect. Otherwise the bounds of every entry are unioned.
    /// </summary>
    private static Rect UnionConnectorBounds(List<GeometrySpatialEntry<ConnectorSpec>> entries)
    {
        if (entries.Count == 0) return default;
        var u = entries[0].Bounds;
        for (int i = 1; i < entries.Count; i++)
            u = u.Union(entries[i].Bounds);
        return u;
    }

    /// <summary>
    /// Rounds each interior curve that sits between two straight runs to the cap radius, and
    /// stretches the neighbouring runs to meet it. The first and last segments are never changed.
    /// The input is returned as is unless a corner was capped, and then a modified copy is
    /// returned.
    /// </summary>
    private static IReadOnlyList<ConnectorPathSegmentSpec> ApplyCornerRadiusCap(
        IReadOnlyList<ConnectorPathSegmentSpec> segments, double capWorldRadius)
    {
        ConnectorPathSegmentSpec[]? modified = null;
        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            if (IsStraightRun(seg)) continue;
            if (i == 0 || i == segments.Count - 1) continue;
            // The previous run is read from the copy, so a run already stretched by an earlier
            // corner is extended again, not reset.
            var prev = (modified ?? segments)[i - 1];
            var next = segments[i + 1];
            if (!IsStraightRun(prev) || !IsStraightRun(next)) continue;
            if (!TryCapCorner(seg, capWorldRadius, out var capped, out var straightEnd, out var straightStart))
                continue;
            modified ??= CloneSegments(segments);
            modified[i] = capped;
            modified[i - 1] = ExtendStraightRunTo(modified[i - 1], straightEnd);
            modified[i + 1] = ExtendStraightRunFrom(next, straightStart);
        }

        return modified ?? segments;
    }

    /// <summary>
    /// Treats the segment start as the entry, Control1 as the entry direction and End as the exit,
    /// and rebuilds the curve as a rounded right angle of the cap radius. Example: start (0,0),
    /// control1 (10,0), end (50,40), radius 10 gives vertex (50,0), new start (40,0), new end
    /// (50,10).
    /// </summary>
    private static bool TryCapCorner(
        ConnectorPathSegmentSpec segment, double capWorldRadius,
        out ConnectorPathSegmentSpec capped, out PointD newStart, out PointD newEnd)
    {
        capped = default;
        newStart = newEnd = default;
        var cornerVertex = new PointD(segment.StartX, segment.StartY);
        var control1 = new PointD(segment.Control1X, segment.Control1Y);
        var control2 = new PointD(segment.EndX, segment.EndY);

        // If Control1 shares the start's Y the entry leg is horizontal and the vertex lies at the
        // end's X. Otherwise the leg is vertical and the vertex lies at the end's Y.
        var nominalVertex = control1.Y == cornerVertex.Y
            ? new PointD(control2.X, cornerVertex.Y)
            : new PointD(cornerVertex.X, control2.Y);

        double vertexDistance = Distance(cornerVertex, nominalVertex);
        // A corner whose entry leg is already no longer than the cap radius is left alone.
        if (vertexDistance <= capWorldRadius)
            return false;

        double unitX = (nominalVertex.X - cornerVertex.X) / vertexDistance;
        double unitY = (nominalVertex.Y - cornerVertex.Y) / vertexDistance;
        double cornerUnitX = 0, cornerUnitY = 0;
        double cornerDistance = Distance(nominalVertex, control2);
        if (cornerDistance > 0)
        {
            cornerUnitX = (control2.X - nominalVertex.X) / cornerDistance;
            cornerUnitY = (control2.Y - nominalVertex.Y) / cornerDistance;
        }

        newStart = new PointD(nominalVertex.X - unitX * capWorldRadius, nominalVertex.Y - unitY * capWorldRadius);
        newEnd = new PointD(nominalVertex.X + cornerUnitX * capWorldRadius, nominalVertex.Y + cornerUnitY * capWorldRadius);
        // Standard cubic Bézier constant for approximating a quarter circle. In the example above,
        // kappa is about 5.52, which puts the controls at (45.52,0) and (50,4.48).
        const double KappaFactor = 0.5522847498307936;
        double kappa = capWorldRadius * KappaFactor;
        var cappedControl1 = new PointD(newStart.X + unitX * kappa, newStart.Y + unitY * kappa);
        var cappedControl2 = new PointD(newEnd.X - cornerUnitX * kappa, newEnd.Y - cornerUnitY * kappa);

        capped = new ConnectorPathSegmentSpec(
            newStart.X, newStart.Y,
            cappedControl1.X, cappedControl1.Y,
            cappedControl2.X, cappedControl2.Y,
            newEnd.X, newEnd.Y,
            segment.StartFraction, segment.EndFraction);
        return true;
    }

    private static double Distance(PointD a, PointD b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Axis-aligned endpoints count as straight. Control points are not examined.
    /// </summary>
    private static bool IsStraightRun(ConnectorPathSegmentSpec segment)
        => segment.StartX == segment.EndX || segment.StartY == segment.EndY;

    /// <summary>
    /// Rebuilds the run as a straight cubic from its start to a new end, with controls at the
    /// thirds. The colour fractions stay the same.
    /// </summary>
    private static ConnectorPathSegmentSpec ExtendStraightRunTo(
        ConnectorPathSegmentSpec straight, PointD newEnd)
    {
        var start = new PointD(straight.StartX, straight.StartY);
        var c1 = start.Lerp(newEnd, 1.0 / 3.0);
        var c2 = start.Lerp(newEnd, 2.0 / 3.0);
        return new ConnectorPathSegmentSpec(
            start.X, start.Y,
            c1.X, c1.Y,
            c2.X, c2.Y,
            newEnd.X, newEnd.Y,
            straight.StartFraction,
            straight.EndFraction);
    }

    /// <summary>
    /// Same rebuild, but moving the start and keeping the end.
    /// </summary>
    private static ConnectorPathSegmentSpec ExtendStraightRunFrom(
        ConnectorPathSegmentSpec straight, PointD newStart)
    {
        var end = new PointD(straight.EndX, straight.EndY);
        var c1 = newStart.Lerp(end, 1.0 / 3.0);
        var c2 = newStart.Lerp(end, 2.0 / 3.0);
        return new ConnectorPathSegmentSpec(
            newStart.X, newStart.Y,
            c1.X, c1.Y,
            c2.X, c2.Y,
            end.X, end.Y,
            straight.StartFraction,
            straight.EndFraction);
    }

    private static ConnectorPathSegmentSpec[] CloneSegments(IReadOnlyList<ConnectorPathSegmentSpec> segments)
    {
        var copy = new ConnectorPathSegmentSpec[segments.Count];
        for (int i = 0; i < segments.Count; i++) copy[i] = segments[i];
        return copy;
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds using the timer frequency.
    /// </summary>
    private static double TicksToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Resets the per-frame stats, then draws connectors through the raster cache when there is a
    /// cull viewport, or live otherwise. The dashed preview is drawn last, over everything else.
    /// </summary>
    private void DrawConnectors(
        SKCanvas canvas,
        long nowTicks,
        Rect? cullViewport,
        IReadOnlyList<GeometrySpatialEntry<ConnectorSpec>>? candidates)
    {
        if (CaptureConnectorDrawStats)
        {
            LastPathBuildMs = 0;
            LastGradientResolveMs = 0;
            LastCasingStrokeMs = 0;
            LastBodyStrokeMs = 0;
            LastConnectorDrawCount = 0;
        }

        if (_geometry.Connectors.Count == 0 && _connectionPreview?.Connector == null) return;
        var palette = _palette;
        // Fallback hover accent used before any palette arrives.
        RgbaColor hoverAccentColor = palette?.HoverAccent ?? new RgbaColor(255, 168, 120, 82);
        float thicknessPx = (float)ScaledThickness(Camera.Scale);
        float composedThicknessPx = ComposedTapThicknessPx(Camera.Scale);
        Guid? emphasizedId = EmphasizedConnectionId;

        if (!DisableConnectorCacheForTesting && cullViewport is { } cull)
        {
            DrawConnectorsUsingCache(canvas, nowTicks, cull, candidates, hoverAccentColor, thicknessPx, composedThicknessPx, emphasizedId);
        }
        else
        {
            _connectorCache.Invalidate();
            DrawConnectorsLive(canvas, nowTicks, cullViewport, candidates, hoverAccentColor, thicknessPx, composedThicknessPx, emphasizedId);
        }

        if (_connectionPreview?.Connector is not { } preview) return;
        Rect from;
        // A preview may carry its own source rect, for example while dragging from a point.
        // Otherwise it starts from the resolved focus header.
        if (_connectionPreview.SourceBounds is { } sourceBounds)
        {
            from = sourceBounds;
        }
        else if (!TryResolveFocusRect(preview.FromId, nowTicks, out from, out _))
        {
            return;
        }

        if (!TryResolveFocusRect(preview.ToId, nowTicks, out var to, out _))
            return;

        DrawConnectionPreviewLine(canvas, preview, _connectionPreview.PreviewColor, from, to, thicknessPx, cullViewport);
    }

    /// <summary>
    /// The preview is built in screen coordinates, stroked dashed over a casing, and given an arrow
    /// at full chrome size with no LOD shrink.
    /// </summary>
    private void DrawConnectionPreviewLine(
        SKCanvas canvas,
        ConnectorSpec preview,
        RgbaColor previewColor,
        Rect from,
        Rect to,
        float thicknessPx,
        Rect? cullViewport)
    {
        if (from.Width <= 0 || to.Width <= 0) return;
        if (!RectVisible(ReasonCardGeometry.ConnectorBounds(from, to, preview), cullViewport)) return;
        RgbaColor pal = _palette?.CanvasBackground ?? RgbaColors.Gray;

        BuildConnectorPath(from, preview, preview.Path);

        DrawConnectorLayer(canvas, _connPath, previewColor, thicknessPx, pal, 255);

        if (FinalTargetControl(preview.Path) is { } c)
            DrawConnectorDirection(canvas, preview, preview.Path.Port, c, previewColor, pal, 255, ConnectAlpha, false);
    }

    /// <summary>
    /// Strokes each candidate directly. When something is emphasized there is a second pass, so the
    /// hovered or selected connector is drawn last, on top of the dimmed rest.
    /// </summary>
    private void DrawConnectorsLive(
        SKCanvas canvas,
        long nowTicks,
        Rect? cullViewport,
        IReadOnlyList<GeometrySpatialEntry<ConnectorSpec>>? candidates,
        RgbaColor hoverAccentColor,
        float thicknessPx,
        float composedThicknessPx,
        Guid? emphasizedConnectionId)
    {
        int passCount = HasConnectorEmphasis ? 2 : 1;
        for (int pass = 0; pass < passCount; pass++)
        {
            for (int i = 0; i < candidates!.Count; i++)
            {
                ConnectorSpec conn = candidates[i].Spec;
                if (IsReasonCardSettling(conn.ConnectionId, nowTicks))
                    continue;

                bool isPreview = _connectionPreview?.Connector?.ConnectionId == conn.ConnectionId;
                double reveal = ConnectorRevealProgress(conn.ConnectionId, nowTicks);
                if (reveal <= 0)
                    continue;

                bool isHover = conn.ConnectionId == _hoverConnectionId;
                // Selection counts only while nothing is hovered, so hovering another connector
                // takes over the emphasis.
                bool isSelection = _hoverConnectionId == null && conn.ConnectionId == _selectedConnectionId;
                bool isEmphasized = !isPreview && (isHover || isSelection);
                if (isEmphasized != (pass == 1))
                    continue;

                // Previews and, while any connector is emphasized, every non-emphasized connector
                // draw at the context opacity. All others draw at 255.
                byte opacity = isPreview ? WorkspaceRenderConstants.FocusConnectContextOpacity :
                    emphasizedConnectionId.HasValue && !isEmphasized ? WorkspaceRenderConstants.FocusConnectContextOpacity :
                    (byte)255;

                if (!TryResolveFocusRect(conn.FromId, nowTicks, out var from, out _)) continue;
                if (!TryResolveFocusRect(conn.ToId, nowTicks, out var to, out _)) continue;
                float drawThickness = conn.Path != null ? composedThicknessPx : thicknessPx;
                bool emphasized = conn.ConnectionId == emphasizedConnectionId;
                DrawConnector(canvas, conn, from, to, reveal,
                    emphasized ? hoverAccentColor : null,
                    drawThickness, opacity, cullViewport);
            }
        }
    }

    /// <summary>
    /// Blits the cached raster, dimmed when something is emphasized. For eligible connectors it
    /// then adds only the arrows, which the raster doesn't contain. Ineligible or emphasized
    /// connectors are stroked live with the same two-pass ordering as the live path.
    /// </summary>
    private void DrawConnectorsUsingCache(
        SKCanvas canvas,
        long nowTicks,
        Rect cullViewport,
        IReadOnlyList<GeometrySpatialEntry<ConnectorSpec>>? candidates,
        RgbaColor hoverAccentColor,
        float thicknessPx,
        float composedThicknessPx,
        Guid? emphasizedConnectionId)
    {
        _cacheNowTicks = nowTicks;
        byte cacheOpacity = ComputeCacheBlitOpacity();
        if (cacheOpacity < 255)
        {
            _cacheDimPaint.Color = SKColors.White.WithAlpha(cacheOpacity);
            canvas.SaveLayer(_cacheDimPaint);
            _connectorCache.Draw(canvas, _connectorsWorldBounds,
                Camera.OffsetX, Camera.OffsetY, Camera.Scale,
                _activeViewportWidth, _activeViewportHeight, _recordCachedConnectors);
            canvas.Restore();
        }
        else
        {
            _connectorCache.Draw(canvas, _connectorsWorldBounds,
                Camera.OffsetX, Camera.OffsetY, Camera.Scale,
                _activeViewportWidth, _activeViewportHeight, _recordCachedConnectors);
        }
        // Recording the cache may refill the shared candidate buffer for a different region. This
        // refill restores the viewport's candidates, which the loop below and the later
        // reason-card pass read from the same list.
        PrepareConnectorCandidates(cullViewport);
        RgbaColor pal = _palette?.CanvasBackground ?? RgbaColors.Gray;

        int passCount = HasConnectorEmphasis ? 2 : 1;
        for (int pass = 0; pass < passCount; pass++)
        {
            for (int i = 0; i < candidates!.Count; i++)
            {
                var conn = candidates[i].Spec;
                if (IsReasonCardSettling(conn.ConnectionId, nowTicks)) continue;
                double reveal = ConnectorRevealProgress(conn.ConnectionId, nowTicks);
                if (reveal <= 0) continue;

                bool emphasized = conn.ConnectionId == emphasizedConnectionId;

                if (IsConnectorCacheEligible(conn, nowTicks) && !emphasized)
                {
                    // Arrows for cached connectors are drawn once, in the first pass, at the
                    // cache's blit opacity so they dim along with the raster.
                    if (pass == 0
                        && TryResolveFocusRect(conn.FromId, nowTicks, out var fc, out _)
                        && TryResolveFocusRect(conn.ToId, nowTicks, out var tc, out _)
                        && fc.Width > 0 && tc.Width > 0
                        && ComposedFinalTargetControl(conn.Path) is { } c2)
                    {
                        DrawConnectorDirection(canvas, conn, conn.Path.Port, c2, conn.ToColor, pal, cacheOpacity, ConnectAlpha, true);
                    }
                }
                else
                {
                    bool isPreview = _connectionPreview?.Connector?.ConnectionId == conn.ConnectionId;
                    bool isHover = conn.ConnectionId == _hoverConnectionId;
                    bool isSelection = _hoverConnectionId == null && conn.ConnectionId == _selectedConnectionId;
                    bool isEmphasized = !isPreview && (isHover || isSelection);
                    if (isEmphasized != (pass == 1)) continue;

                    byte opacity = isPreview ? WorkspaceRenderConstants.FocusConnectContextOpacity :
                        emphasizedConnectionId.HasValue && !isEmphasized ? WorkspaceRenderConstants.FocusConnectContextOpacity :
                        (byte)255;

                    if (!TryResolveFocusRect(conn.FromId, nowTicks, out var from, out _)) continue;
                    if (!TryResolveFocusRect(conn.ToId, nowTicks, out var to, out _)) continue;
                    float drawThickness = conn.Path != null ? composedThicknessPx : thicknessPx;
                    DrawConnector(canvas, conn, from, to, reveal,
                        emphasized ? hoverAccentColor : null,
                        drawThickness, opacity, cullViewport);
                }
            }
        }
    }

    /// <summary>
    /// Hover takes precedence over selection.
    /// </summary>
    private Guid? EmphasizedConnectionId => _hoverConnectionId ?? _selectedConnectionId;

    private bool HasConnectorEmphasis => _hoverConnectionId != null || _selectedConnectionId != null;

    /// <summary>
    /// Skips collapsed endpoints and connectors outside the view. A fully revealed connector gets
    /// the steady stroke and then its arrow. A partly revealed one gets a growing stroke with no
    /// arrow.
    /// </summary>
    private void DrawConnector(
        SKCanvas canvas,
        ConnectorSpec connector,
        Rect from,
        Rect to,
        double revealProgress,
        RgbaColor? emphasisAccentColor,
        float thicknessPx,
        byte opacity,
        Rect? cullViewport)
    {
        if (from.Width <= 0 || to.Width <= 0) return;
        RgbaColor pal = _palette?.CanvasBackground ?? RgbaColors.Gray;
        if (!RectVisible(ReasonCardGeometry.ConnectorBounds(from, to, connector), cullViewport)) return;

        var path = connector.Path;
        var anchors = ReasonCardGeometry.ComputeComposedConnectorAnchors(
            from, connector.Index, connector.Count, path.ReasonCardWorld);
        if (revealProgress >= 1.0)
        {
            DrawComposedConnectorSteady(canvas, connector, path, anchors, pal,
                emphasisAccentColor, thicknessPx, opacity, cullViewport);

            // The arrow is drawn after the body has finished with _connPath, because the triangle
            // overwrites it. Emphasized arrows use the accent colour with body alpha 190 instead
            // of 240.
            if (ComposedFinalTargetControl(path) is { } finalPath)
            {
                DrawConnectorDirection(canvas, connector, path.Port, finalPath,
                    emphasisAccentColor ?? connector.ToColor, pal, opacity,
                    (byte)(emphasisAccentColor == null ? 240 : 190), true);
            }

            return;
        }

        DrawComposedConnectorGrowing(canvas, connector, path, anchors, pal, thicknessPx, opacity, revealProgress);
    }

    /// <summary>
    /// Builds the whole unculled world path and trims it to the reveal fraction. Then it strokes
    /// the casing, clips to the trimmed stroke outline and paints the full gradient body, so the
    /// colours stay tied to the connector's full length.
    /// </summary>
    private void DrawComposedConnectorGrowing(
        SKCanvas canvas,
        ConnectorSpec connector,
        ConnectorPathSpec path,
        ReasonCardGeometry.ComposedConnectorAnchors anchors,
        RgbaColor casingColor,
        float thicknessPx,
        byte opacity,
        double revealProgress)
    {
        double scale = Camera.Scale;
        if (scale <= 0) return;

        double cornerWorldRadius = WorkspaceRenderConstants.ConnectorCornerRadiusCapPx / scale;
        var sourceSegments = ApplyCornerRadiusCap(path.SourceSegments, cornerWorldRadius);
        var targetSegments = ApplyCornerRadiusCap(path.TargetSegments, cornerWorldRadius);
        BuildWorldConnectorPaths(path, anchors, null, sourceSegments, targetSegments);
        TrimConnectorPath(Math.Clamp(revealProgress, 0.0, 1.0));
        if (IsDegeneratePointPath(_connPath)) return;

        int canvasSaveCount = canvas.Save();
        canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
        canvas.Scale((float)scale);

        DrawWorldConnectorCasing(canvas, _connPath, casingColor, thicknessPx, opacity, scale);

        _strokePaint.Shader = null;
        _strokePaint.PathEffect = null;
        _strokePaint.StrokeWidth = thicknessPx / (float)scale;
        _gradientSegmentPath.Reset();
        // Turns the trimmed centre line into its filled stroke outline at body width, so the clip
        // matches exactly what a plain stroke would cover.
        _strokePaint.GetFillPath(_connPath, _gradientSegmentPath);
        canvas.ClipPath(_gradientSegmentPath, SKClipOperation.Intersect);
        DrawWorldConnectorGradientBody(canvas, path, anchors, null,
            connector.FromColor, connector.ToColor, thicknessPx, opacity, scale, sourceSegments, targetSegments);
        canvas.RestoreToCount(canvasSaveCount);
    }

    /// <summary>
    /// Layers the optional emphasis outline, the casing and the gradient body in world units under
    /// the camera transform, culled to the viewport.
    /// </summary>
    private void DrawComposedConnectorSteady(
        SKCanvas canvas,
        ConnectorSpec connector,
        ConnectorPathSpec path,
        ReasonCardGeometry.ComposedConnectorAnchors anchors,
        RgbaColor casingColor,
        RgbaColor? emphasisAccentColor,
        float thicknessPx,
        byte opacity,
        Rect? cullViewport)
    {
        double scale = Camera.Scale;
        if (scale <= 0) return;

        if (CaptureConnectorDrawStats) LastConnectorDrawCount++;

        double cornerWorldRadius = WorkspaceRenderConstants.ConnectorCornerRadiusCapPx / scale;
        var sourceSegments = ApplyCornerRadiusCap(path.SourceSegments, cornerWorldRadius);
        var targetSegments = ApplyCornerRadiusCap(path.TargetSegments, cornerWorldRadius);

        long pathStart = CaptureConnectorDrawStats ? Stopwatch.GetTimestamp() : 0;
        BuildWorldConnectorPaths(path, anchors, cullViewport, sourceSegments, targetSegments);
        if (CaptureConnectorDrawStats) LastPathBuildMs += TicksToMs(Stopwatch.GetTimestamp() - pathStart);

        int canvasSaveCount = canvas.Save();
        canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
        canvas.Scale((float)scale);

        if (!IsDegeneratePointPath(_connPath))
        {
            if (emphasisAccentColor is { } accentColor)
            {
                DrawWorldConnectorEmphasisOutline(canvas, _connPath, accentColor, thicknessPx, opacity, scale);
            }

            DrawWorldConnectorCasing(canvas, _connPath, casingColor, thicknessPx, opacity, scale);

            long resolveStart = CaptureConnectorDrawStats ? Stopwatch.GetTimestamp() : 0;
            DrawWorldConnectorGradientBody(canvas, path, anchors, cullViewport,
                connector.FromColor, connector.ToColor, thicknessPx, opacity, scale, sourceSegments, targetSegments);
            if (CaptureConnectorDrawStats) LastGradientResolveMs += TicksToMs(Stopwatch.GetTimestamp() - resolveStart);
        }

        canvas.RestoreToCount(canvasSaveCount);
    }

    /// <summary>
    /// Strokes a screen-space path dashed, both casing and body, because the dash effect is set
    /// before either is drawn. The effect is created per call and removed in finally, so the shared
    /// stroke paint doesn't keep it.
    /// </summary>
    private void DrawConnectorLayer(
        SKCanvas canvas,
        SKPath path,
        RgbaColor color,
        float thicknessPx,
        RgbaColor casingColor,
        byte opacity)
    {
        if (IsDegeneratePointPath(path))
            return;

        _strokePaint.PathEffect = SKPathEffect.CreateDash(
            PreviewDashIntervals(Camera.Scale), 0);
        try
        {
            DrawConnectorCasing(canvas, path, casingColor, thicknessPx, opacity);
            _strokePaint.Shader = null;
            _strokePaint.Color = Sk(color, (byte)(ConnectAlpha * opacity / 255));
            _strokePaint.StrokeWidth = thicknessPx;
            canvas.DrawPath(path, _strokePaint);
        }
        finally
        {
            _strokePaint.PathEffect?.Dispose();
            _strokePaint.PathEffect = null;
        }
    }

    /// <summary>
    /// Both dash lengths are recomputed from the current scale each time and written into the
    /// reused array.
    /// </summary>
    private float[] PreviewDashIntervals(double scale)
    {
        _previewDashIntervals[0] = (float)ScaledPreviewDashSegmentPx(WorkspaceRenderConstants.FocusConnectPreviewDashOnPx, scale);
        _previewDashIntervals[1] = (float)ScaledPreviewDashSegmentPx(WorkspaceRenderConstants.FocusConnectPreviewDashOffPx, scale);
        return _previewDashIntervals;
    }

    // Dash lengths follow camera zoom only, clamped to 3–14 screen px.
    private static double ScaledPreviewDashSegmentPx(double baseWorldPx, double scale)
        => Math.Clamp(baseWorldPx * scale, WorkspaceRenderConstants.FocusConnectPreviewDashMinPx, WorkspaceRenderConstants.FocusConnectPreviewDashMaxPx);

    /// <summary>
    /// True when the path has no extent. Reveal and preview paths can start
    /// as single points, so every connector fill stage skips them.
    /// </summary>
    internal static bool IsDegeneratePointPath(SKPath path)
    {
        // A single point has zero width and height. A horizontal or vertical line has one non-zero
        // dimension and still draws.
        var bounds = path.Bounds;
        return bounds.Width <= 0 && bounds.Height <= 0;
    }

    /// <summary>
    /// Connectors outside the current reveal, and reveals with no duration, are fully drawn.
    /// Otherwise the fraction is linear: start 1000, duration 400, now 1100 gives 0.25.
    /// </summary>
    public double ConnectorRevealProgress(Guid connectionId, long nowTicks)
    {
        if (_geometry.ConnectorReveal is not { } reveal || !reveal.ConnectionIdSet.Contains(connectionId))
            return 1.0;

        if (reveal.DurationTicks <= 0)
            return 1.0;

        return Math.Clamp((double)(nowTicks - reveal.StartTicks) / reveal.DurationTicks, 0, 1);
    }

    /// <summary>
    /// Copies the first progress fraction of _connPath into the reveal path, starting with a move,
    /// and then back into _connPath, so later stages read the trimmed path from the usual place.
    /// </summary>
    private void TrimConnectorPath(double progress)
    {
        _connectorPathMeasure.SetPath(_connPath, forceClosed: false);
        _connectorRevealPath.Reset();
        _connectorPathMeasure.GetSegment(0, _connectorPathMeasure.Length * (float)progress, _connectorRevealPath, true);
        _connPath.Reset();
        _connPath.AddPath(_connectorRevealPath, SKPathAddMode.Append);
    }

    /// <summary>
    /// Fills _connPath in screen coordinates: source anchor, source curves ending at SceneIn, a
    /// straight bridge to SceneOut, then target curves ending at the port. The anchors are returned
    /// for callers that need them.
    /// </summary>
    private ReasonCardGeometry.ComposedConnectorAnchors BuildConnectorPath(
        Rect from,
        ConnectorSpec connector,
        ConnectorPathSpec path)
    {
        var anchors = ReasonCardGeometry.ComputeComposedConnectorAnchors(
            from, connector.Index, connector.Count, path.ReasonCardWorld);
        _connPath.Reset();
        _connPath.MoveTo(Camera.ScreenPoint(anchors.Source));
        ReplayScreenSegments(path.SourceSegments, anchors.SceneIn);
        _connPath.LineTo(Camera.ScreenPoint(anchors.SceneOut));
        ReplayScreenSegments(path.TargetSegments, path.Port);
        return anchors;
    }

    /// <summary>
    /// The last segment's stored end is replaced by the given anchor, so the curve meets the card
    /// or port exactly.
    /// </summary>
    private void ReplayScreenSegments(IReadOnlyList<ConnectorPathSegmentSpec> segments, PointD finalEnd)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            var segEnd = i == segments.Count - 1 ? finalEnd : new PointD(seg.EndX, seg.EndY);
            _connPath.CubicTo(
                Camera.ScreenPoint(new PointD(seg.Control1X, seg.Control1Y)),
                Camera.ScreenPoint(new PointD(seg.Control2X, seg.Control2Y)),
                Camera.ScreenPoint(segEnd));
        }
    }

    /// <summary>
    /// Control2 of the last target curve sets the arrival direction at the port. There is none when
    /// the path has no target segments.
    /// </summary>
    private static PointD? FinalTargetControl(ConnectorPathSpec path)
    {
        if (path.TargetSegments.Count == 0) return null;
        var last = path.TargetSegments[^1];
        return new PointD(last.Control2X, last.Control2Y);
    }

    private static PointD? ComposedFinalTargetControl(ConnectorPathSpec path) => FinalTargetControl(path);

    /// <summary>
    /// Direction cue at the connector's target port, aimed along the last
    /// target control point. For horizontal arrivals into a fanned target the
    /// body width follows the target's fan slot.
    /// </summary>
    private void DrawConnectorDirection(
        SKCanvas canvas,
        ConnectorSpec connector,
        PointD target,
        PointD incomingControl,
        RgbaColor targetColor,
        RgbaColor casingColor,
        byte opacity,
        byte bodyAlpha,
        bool applyPermanentChromeLod)
    {
        // Permanent connectors shrink and fade their arrow with zoom through the chrome
        // multiplier, and a multiplier of zero hides it. Previews pass false and keep full size.
        float chromeMul = applyPermanentChromeLod ? WorkspaceRenderConstants.PermanentConnectorChromeScale(Camera.Scale) : 1f;
        if (chromeMul <= 0f) return;
        var targetPoint = Camera.ScreenPoint(target);
        var incoming = Camera.ScreenPoint(incomingControl);
        float dx = targetPoint.X - incoming.X;
        float dy = targetPoint.Y - incoming.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // When the control point coincides with the target, the arrow defaults to pointing along
        // +X.
        double unitX = length > double.Epsilon ? dx / length : 1;
        double unitY = length > double.Epsilon ? dy / length : 0;
        double width = WorkspaceRenderConstants.FocusConnectArrowWidthPx;
        // Only mostly horizontal arrivals into a target shared by several connectors take their
        // width from the fan slot. A slot width of zero or less hides the arrow.
        if (Math.Abs(dx) >= Math.Abs(dy) && connector.TargetCount > 1)
        {
            width = WorkspaceGeometry.ConnectorLeftArrowBodyWidth(
                connector.TargetIndex,
                connector.TargetCount,
                Camera.Scale,
                WorkspaceRenderConstants.FocusConnectArrowCasingWidthPx,
                WorkspaceRenderConstants.FocusConnectArrowWidthPx,
                WorkspaceRenderConstants.FocusConnectArrowMinimumWidthPx);
            if (width <= 0) return;
        }
        width *= chromeMul;
        double chromeExtra = WorkspaceRenderConstants.FocusConnectArrowCasingWidthPx * chromeMul;
        double length2 = WorkspaceRenderConstants.FocusConnectArrowLengthPx * chromeMul;
        double inset = WorkspaceRenderConstants.FocusConnectArrowTipInsetPx * chromeMul;
        // Casing alpha is scaled by the chrome multiplier. The body alpha is first scaled by
        // opacity, e.g. 240 at opacity 128 gives 120, and then by the multiplier.
        byte ccOpacity = ScaleOpacity(opacity, chromeMul);
        // Casing triangle first, then the body on top of it.
        DrawDirectionTriangle(canvas, targetPoint, unitX, unitY,
            length: length2 + chromeExtra * 2, width: width + chromeExtra * 2, casingColor, ccOpacity, inset);
        DrawDirectionTriangle(canvas, targetPoint, unitX, unitY, length2, width, targetColor, ScaleOpacity((byte)(bodyAlpha * opacity / 255), chromeMul), inset);
    }

    /// <summary>
    /// Builds a filled triangle whose tip is pulled back from the target by the inset. Target
    /// (100,50), direction (1,0), inset 2, length 10, width 8 gives tip (98,50) and base corners
    /// (88,46) and (88,54). Uses _connPath as scratch.
    /// </summary>
    private void DrawDirectionTriangle(
        SKCanvas canvas,
        SKPoint target,
        double unitX,
        double unitY,
        double length,
        double width,
        RgbaColor color,
        byte alpha,
        double inset)
    {
        double tx = target.X - unitX * inset;
        double ty = target.Y - unitY * inset;
        double baseX = tx - unitX * length;
        double baseY = ty - unitY * length;
        double perpX = -unitY * width / 2;
        double perpY = unitX * width / 2;

        _connPath.Reset();
        _connPath.MoveTo((float)tx, (float)ty);
        _connPath.LineTo((float)(baseX + perpX), (float)(baseY + perpY));
        _connPath.LineTo((float)(baseX - perpX), (float)(baseY - perpY));
        _connPath.Close();
        _fillPaint.Color = Sk(color, alpha);
        canvas.DrawPath(_connPath, _fillPaint);
    }

    /// <summary>
    /// Screen-space casing for the preview, 3 px wider than the body drawn over it.
    /// </summary>
    private void DrawConnectorCasing(SKCanvas canvas, SKPath path, RgbaColor casingColor, float thicknessPx, byte opacity)
    {
        _strokePaint.Shader = null;
        _strokePaint.Color = Sk(casingColor, opacity);
        _strokePaint.StrokeWidth = thicknessPx + 3;
        canvas.DrawPath(path, _strokePaint);
    }

    /// <summary>
    /// Scale 0.5 gives 4 px, and scale 2 gives 16, clamped to 10.
    /// </summary>
    private static double ScaledThickness(double scale)
        => Math.Clamp(ConnectThickness * scale, MinThicknessPx, MaxThicknessPx);

    /// <summary>
    /// Composed connectors draw at half the point-to-point thickness.
    /// </summary>
    internal static float ComposedTapThicknessPx(double cameraScale)
        => (float)(ScaledThickness(cameraScale) * 0.5);

    /// <summary>
    /// With no viewport every connector is returned in geometry order. Otherwise the segment index
    /// is queried, each connection is kept once, and the result is sorted by geometry index so draw
    /// order doesn't depend on quad-tree order. The buffer is reused, so each call overwrites the
    /// last result.
    /// </summary>
    private IReadOnlyList<GeometrySpatialEntry<ConnectorSpec>>? PrepareConnectorCandidates(Rect? cullViewport)
    {
        if (cullViewport is not { } cull) return _connectorEntries;
        _connectorSegmentIndex.Query(cull, _visibleConnectorSegmentsBuffer);
        _visibleConnectorsBuffer.Clear();
        _visibleConnectorIds.Clear();
        for (int i = 0; i < _visibleConnectorSegmentsBuffer.Count; i++)
        {
            var candidate = _visibleConnectorSegmentsBuffer[i].Connector;
            if (!_visibleConnectorIds.Add(candidate.Spec.ConnectionId))
                continue;
            _visibleConnectorsBuffer.Add(candidate);
        }

        _visibleConnectorsBuffer.Sort(static (left, right) => left.Index.CompareTo(right.Index));
        return _visibleConnectorsBuffer;
    }

    /// <summary>
    /// Fills _connPath in world units from the capped segments, culled to the viewport. The bridge
    /// from SceneIn to SceneOut is always added. With no source segments it starts at the source
    /// anchor.
    /// </summary>
    private void BuildWorldConnectorPaths(
        ConnectorPathSpec path,
        ReasonCardGeometry.ComposedConnectorAnchors anchors,
        Rect? cullViewport,
        IReadOnlyList<ConnectorPathSegmentSpec> sourceSegments,
        IReadOnlyList<ConnectorPathSegmentSpec> targetSegments)
    {
        _connPath.Reset();
        var cursor = anchors.Source;
        bool pathOpen = false;
        AppendVisibleWorldSegmentRun(sourceSegments, anchors.SceneIn, cullViewport, ref cursor, ref pathOpen);

        // If culling left the source run without an open sub-path, the bridge starts a fresh one
        // at the cursor, which is the end of the source run.
        if (!pathOpen)
        {
            _connPath.MoveTo(WorldPoint(cursor));
        }
        pathOpen = true;
        _connPath.LineTo(WorldPoint(anchors.SceneOut));
        cursor = anchors.SceneOut;
        AppendVisibleWorldSegmentRun(targetSegments, path.Port, cullViewport, ref cursor, ref pathOpen);
    }

    /// <summary>
    /// Appends the visible parts of one segment run. A segment whose start doesn't meet the
    /// previous end, a culled segment, or a trimmed start each begins a new sub-path. The cursor
    /// tracks the unclipped end.
    /// </summary>
    private void AppendVisibleWorldSegmentRun(
        IReadOnlyList<ConnectorPathSegmentSpec> segments,
        PointD finalEnd,
        Rect? cullViewport,
        ref PointD cursor,
        ref bool open)
    {
        for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            var segment = segments[segmentIndex];
            var start = new PointD(segment.StartX, segment.StartY);
            if (start != cursor)
            {
                open = false;
                cursor = start;
            }

            var end = segmentIndex == segments.Count - 1
                ? finalEnd
                : new PointD(segment.EndX, segment.EndY);

            // A segment whose control box misses the viewport is dropped, and the break forces a
            // move before the next visible segment.
            if (cullViewport is { } cull && !SegmentOverlaps(segment, cull))
            {
                open = false;
                cursor = end;
                continue;
            }

            var drawStart = start;
            var drawC1 = new PointD(segment.Control1X, segment.Control1Y);
            var drawC2 = new PointD(segment.Control2X, segment.Control2Y);
            var drawEnd = end;

            if (!DisableSubSegmentClippingForTesting && cullViewport is { } viewport)
            {
                if (TryClipStraightRun(start, end, viewport,
                        out var clippedStart, out var clippedC1, out var clippedC2, out var clippedEnd, out bool startTrimmed))
                {
                    drawStart = clippedStart;
                    drawC1 = clippedC1;
                    drawC2 = clippedC2;
                    drawEnd = clippedEnd;
                    // A trimmed start begins a new sub-path.
                    if (startTrimmed)
                    {
                        open = false;
                    }
                }
            }

            if (!open)
            {
                _connPath.MoveTo(WorldPoint(drawStart));
                open = true;
            }

            _connPath.CubicTo(WorldPoint(drawC1), WorldPoint(drawC2), WorldPoint(drawEnd));
            cursor = end;
        }
    }

    /// <summary>
    /// Strokes the body in per-segment linear gradients. Each piece gets the colours at its own
    /// start and end fractions. The bridge runs from the last source EndFraction to the first
    /// target StartFraction, using 0 and 1 when a run is empty.
    /// </summary>
    private void DrawWorldConnectorGradientBody(
        SKCanvas canvas,
        ConnectorPathSpec path,
        ReasonCardGeometry.ComposedConnectorAnchors anchors,
        Rect? cullViewport,
        RgbaColor fromColor,
        RgbaColor toColor,
        float thicknessPx,
        byte opacity,
        double scale,
        IReadOnlyList<ConnectorPathSegmentSpec> sourceSegments,
        IReadOnlyList<ConnectorPathSegmentSpec> targetSegments)
    {
        var cursor = anchors.Source;
        DrawGradientSegmentRun(canvas, sourceSegments, anchors.SceneIn, cullViewport,
            fromColor, toColor, thicknessPx, opacity, scale, ref cursor);
        double midStart = sourceSegments.Count > 0 ? sourceSegments[^1].EndFraction : 0.0;
        double midEnd = targetSegments.Count > 0 ? targetSegments[0].StartFraction : 1.0;
        DrawGradientStraightRun(canvas, anchors.SceneIn, anchors.SceneOut, fromColor, toColor,
            midStart, midEnd, thicknessPx, opacity, scale);
        cursor = anchors.SceneOut;
        DrawGradientSegmentRun(canvas, targetSegments, path.Port, cullViewport,
            fromColor, toColor, thicknessPx, opacity, scale, ref cursor);
    }

    private void DrawGradientSegmentRun(
        SKCanvas canvas,
        IReadOnlyList<ConnectorPathSegmentSpec> segments,
        PointD finalEnd,
        Rect? cullViewport,
        RgbaColor fromColor,
        RgbaColor toColor,
        float thicknessPx,
        byte opacity,
        double scale,
        ref PointD cursor)
    {
        for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            var segment = segments[segmentIndex];
            var start = new PointD(segment.StartX, segment.StartY);
            if (start != cursor)
            {
                cursor = start;
            }

            var end = segmentIndex == segments.Count - 1
                ? finalEnd
                : new PointD(segment.EndX, segment.EndY);

            if (cullViewport is { } cull)
            {
                if (!SegmentOverlaps(segment, cull))
                {
                    cursor = end;
                    continue;
                }
            }

            var drawStart = start;
            var drawC1 = new PointD(segment.Control1X, segment.Control1Y);
            var drawC2 = new PointD(segment.Control2X, segment.Control2Y);
            var drawEnd = end;
            double subFracStart = segment.StartFraction;
            double subFracEnd = segment.EndFraction;

            // A clipped straight run keeps the colour it had at the cut points. Fractions 0.2 to
            // 0.6 over a 100-unit run cut to 25 to 75 become 0.3 to 0.5.
            if (!DisableSubSegmentClippingForTesting && cullViewport is { } viewport)
            {
                if (TryClipStraightRun(start, end, viewport,
                        out var clippedStart, out var clippedC1, out var clippedC2, out var clippedEnd, out _))
                {
                    double totalLen = Distance(start, end);
                    if (totalLen > 0)
                    {
                        double t0 = Distance(start, clippedStart) / totalLen;
                        double t1 = Distance(start, clippedEnd) / totalLen;
                        subFracStart = segment.StartFraction + (segment.EndFraction - segment.StartFraction) * t0;
                        subFracEnd = segment.StartFraction + (segment.EndFraction - segment.StartFraction) * t1;
                    }

                    drawStart = clippedStart;
                    drawC1 = clippedC1;
                    drawC2 = clippedC2;
                    drawEnd = clippedEnd;
                }
            }

            StrokeGradientSubRun(canvas, drawStart, drawC1, drawC2, drawEnd,
                fromColor, toColor, subFracStart, subFracEnd, thicknessPx, opacity, scale);
            cursor = end;
        }
    }

    private void DrawGradientStraightRun(
        SKCanvas canvas,
        PointD start,
        PointD end,
        RgbaColor fromColor,
        RgbaColor toColor,
        double startFraction,
        double endFraction,
        float thicknessPx,
        byte opacity,
        double scale)
    {
        // The straight bridge is drawn as a cubic with controls at the
        // thirds, the same way as the segment runs.
        var c1 = start.Lerp(end, 1.0 / 3.0);
        var c2 = start.Lerp(end, 2.0 / 3.0);
        StrokeGradientSubRun(canvas, start, c1, c2, end,
            fromColor, toColor, startFraction, endFraction, thicknessPx, opacity, scale);
    }

    /// <summary>
    /// Strokes one cubic with a two-stop gradient along its chord. Pieces whose endpoints coincide
    /// after float conversion are skipped, since the gradient would have no direction.
    /// </summary>
    private void StrokeGradientSubRun(
        SKCanvas canvas,
        PointD start,
        PointD control1,
        PointD control2,
        PointD end,
        RgbaColor fromColor,
        RgbaColor toColor,
        double startFraction,
        double endFraction,
        float thicknessPx,
        byte opacity,
        double scale)
    {
        var skStart = WorldPoint(start);
        var skEnd = WorldPoint(end);
        if (skStart == skEnd) return;

        _gradientSegmentPath.Reset();
        _gradientSegmentPath.MoveTo(skStart);
        _gradientSegmentPath.CubicTo(WorldPoint(control1), WorldPoint(control2), skEnd);

        _gradientSegmentColors[0] = Sk(LerpColor(fromColor, toColor, startFraction), opacity);
        _gradientSegmentColors[1] = Sk(LerpColor(fromColor, toColor, endFraction), opacity);

        // Linear gradient along the segment's own chord.
        using var shader = SKShader.CreateLinearGradient(
            skStart, skEnd, _gradientSegmentColors, null, SKShaderTileMode.Clamp);

        _strokePaint.Shader = shader;
        _strokePaint.Color = SKColors.White.WithAlpha(opacity);
        _strokePaint.StrokeWidth = thicknessPx / (float)scale;
        canvas.DrawPath(_gradientSegmentPath, _strokePaint);
        // The shader is detached before the using block disposes it, so later strokes with the
        // shared paint don't pick it up.
        _strokePaint.Shader = null;
    }

    /// <summary>
    /// Per-channel blend with t clamped to 0–1. Going from 0 to 255 at t 0.5 rounds 127.5 to 128.
    /// </summary>
    private static RgbaColor LerpColor(RgbaColor from, RgbaColor to, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return RgbaColor.FromArgb(
            LerpByte(from.A, to.A, t),
            LerpByte(from.R, to.R, t),
            LerpByte(from.G, to.G, t),
            LerpByte(from.B, to.B, t));
    }

    private static byte LerpByte(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);

    /// <summary>
    /// Single world-unit stroke for connectors whose two end colours match, used only by cache
    /// recording.
    /// </summary>
    private void DrawWorldConnectorSolidBody(
        SKCanvas canvas, SKPath path, RgbaColor color, float thicknessPx, byte opacity, double scale)
    {
        _strokePaint.Shader = null;
        _strokePaint.Color = Sk(color, opacity);
        _strokePaint.StrokeWidth = thicknessPx / (float)scale;
        canvas.DrawPath(path, _strokePaint);
    }

    /// <summary>
    /// Trims an axis-aligned run to the viewport along its own axis and rebuilds it as a straight
    /// cubic. It returns false for diagonal runs, runs outside the viewport on that axis, and runs
    /// already fully inside. A forward run from x −50 to 150 in a 0–100 viewport becomes 0–100 with
    /// its start trimmed.
    /// </summary>
    private static bool TryClipStraightRun(
        PointD start, PointD end, Rect viewport,
        out PointD clippedStart, out PointD clippedControl1, out PointD clippedControl2, out PointD clippedEnd,
        out bool startTrimmed)
    {
        clippedStart = clippedControl1 = clippedControl2 = clippedEnd = default;
        startTrimmed = false;

        if (start.Y == end.Y)
        {
            double minX = Math.Min(start.X, end.X);
            double maxX = Math.Max(start.X, end.X);
            double clippedMinX = Math.Max(minX, viewport.Left);
            double clippedMaxX = Math.Min(maxX, viewport.Right);
            if (clippedMaxX <= clippedMinX || (clippedMinX <= minX && clippedMaxX >= maxX))
                return false;

            bool forward = end.X >= start.X;
            clippedStart = new PointD(forward ? clippedMinX : clippedMaxX, start.Y);
            clippedEnd = new PointD(forward ? clippedMaxX : clippedMinX, start.Y);
            startTrimmed = forward ? clippedMinX > minX : clippedMaxX < maxX;
        }
        else if (start.X == end.X)
        {
            double minY = Math.Min(start.Y, end.Y);
            double maxY = Math.Max(start.Y, end.Y);
            double clippedMinY = Math.Max(minY, viewport.Top);
            double clippedMaxY = Math.Min(maxY, viewport.Bottom);
            if (clippedMaxY <= clippedMinY || (clippedMinY <= minY && clippedMaxY >= maxY))
                return false;

            bool forward = end.Y >= start.Y;
            clippedStart = new PointD(start.X, forward ? clippedMinY : clippedMaxY);
            clippedEnd = new PointD(start.X, forward ? clippedMaxY : clippedMinY);
            startTrimmed = forward ? clippedMinY > minY : clippedMaxY < maxY;
        }
        else
        {
            return false;
        }

        // Controls at the thirds keep the clipped run a straight cubic.
        clippedControl1 = clippedStart.Lerp(clippedEnd, 1.0 / 3.0);
        clippedControl2 = clippedStart.Lerp(clippedEnd, 2.0 / 3.0);
        return true;
    }

    /// <summary>
    /// Conservative test: the curve lies inside its control-point box, so a box that misses the
    /// viewport, edges included, means the curve misses it too.
    /// </summary>
    private static bool SegmentOverlaps(ConnectorPathSegmentSpec segment, Rect viewport)
    {
        double minX = Math.Min(Math.Min(segment.StartX, segment.EndX), Math.Min(segment.Control1X, segment.Control2X));
        double maxX = Math.Max(Math.Max(segment.StartX, segment.EndX), Math.Max(segment.Control1X, segment.Control2X));
        double minY = Math.Min(Math.Min(segment.StartY, segment.EndY), Math.Min(segment.Control1Y, segment.Control2Y));
        double maxY = Math.Max(Math.Max(segment.StartY, segment.EndY), Math.Max(segment.Control1Y, segment.Control2Y));
        return minX <= viewport.Right && maxX >= viewport.Left
            && minY <= viewport.Bottom && maxY >= viewport.Top;
    }

    /// <summary>
    /// Accent halo under the casing, 7 px wider than the body at full chrome. Its alpha is 190
    /// scaled by opacity and chrome, e.g. opacity 255 at multiplier 1 gives 190.
    /// </summary>
    private void DrawWorldConnectorEmphasisOutline(
        SKCanvas canvas, SKPath path, RgbaColor accentColor, float thicknessPx, byte opacity, double scale)
    {
        float r = WorkspaceRenderConstants.PermanentConnectorChromeScale(scale);
        if (r <= 0f) return;
        _strokePaint.Shader = null;
        _strokePaint.Color = Sk(accentColor, ScaleOpacity(EmphasisOutlineAlpha(opacity), r));
        _strokePaint.StrokeWidth = (thicknessPx + 2 * r * 3.5f) / (float)scale;
        canvas.DrawPath(path, _strokePaint);
    }

    /// <summary>
    /// Integer arithmetic: opacity 80 gives 15200 / 255 = 59.
    /// </summary>
    private static byte EmphasisOutlineAlpha(byte opacity) => (byte)(190 * opacity / 255);

    /// <summary>
    /// The multiplier is clamped to 0–1 and the product rounded: 200 × 0.5 gives 100.
    /// </summary>
    private static byte ScaleOpacity(byte opacity, float multiplier)
        => (byte)Math.Round(opacity * Math.Clamp(multiplier, 0f, 1f));

    /// <summary>
    /// World-unit casing, 3 px wider than the body at full chrome. It fades and thins with the
    /// chrome multiplier and is skipped when that is zero.
    /// </summary>
    private void DrawWorldConnectorCasing(
        SKCanvas canvas, SKPath path, RgbaColor casingColor, float thicknessPx, byte opacity, double scale)
    {
        float r = WorkspaceRenderConstants.PermanentConnectorChromeScale(scale);
        if (r <= 0f) return;
        long start = CaptureConnectorDrawStats ? Stopwatch.GetTimestamp() : 0;
        _strokePaint.Shader = null;
        _strokePaint.Color = Sk(casingColor, ScaleOpacity(opacity, r));
        _strokePaint.StrokeWidth = (thicknessPx + 2 * r * 1.5f) / (float)scale;
        canvas.DrawPath(path, _strokePaint);
        if (CaptureConnectorDrawStats) LastCasingStrokeMs += TicksToMs(Stopwatch.GetTimestamp() - start);
    }

    /// <summary>
    /// Narrows double world coordinates to float for Skia.
    /// </summary>
    private static SKPoint WorldPoint(PointD p) => new((float)p.X, (float)p.Y);

    /// <summary>
    /// Read from the prelude on every access, so the glide capture's temporary camera takes effect
    /// everywhere while it is applied.
    /// </summary>
    private CameraState Camera => _prelude.Camera;

    /// <summary>
    /// Replaces all settle targets at once. A zero duration or a message with no items and no
    /// blanks clears the settle. Only current scene items are kept, and the message is stored only
    /// if at least one target survived.
    /// </summary>
    private void ApplySceneSettle(WorkspaceSceneSettleMsg message)
    {
        _sceneSettleItemTargets.Clear();
        _sceneSettleBlankTargets.Clear();
        if (message.DurationTicks <= 0 || (message.Items.Count == 0 && message.Blanks.Count == 0))
        {
            _sceneSettle = null;
            _sceneSettleBlankFrame.Clear();
            return;
        }

        for (int i = 0; i < message.Items.Count; i++)
        {
            var target = message.Items[i];
            if (_items.TryGetValue(target.Id, out var item) && item.Kind == WorkspacePictureRole.Scene)
                _sceneSettleItemTargets[target.Id] = target;
        }

        for (int i = 0; i < message.Blanks.Count; i++)
            _sceneSettleBlankTargets.Add(message.Blanks[i]);

        _sceneSettle = _sceneSettleItemTargets.Count == 0 && _sceneSettleBlankTargets.Count == 0
            ? null
            : message;
    }

    private void ClearSceneSettle()
    {
        _sceneSettle = null;
        _sceneSettleItemTargets.Clear();
        _sceneSettleBlankTargets.Clear();
        _sceneSettleBlankFrame.Clear();
    }

    /// <summary>
    /// Checks raster preservation before anything changes, because that check compares the incoming
    /// batch with the current state. The sweep map is filled before items so swept bounds see the
    /// new recipes. Items are updated in place and absentees removed, then geometry, new-connection
    /// tracking, the grow clock and the indexes follow.
    /// </summary>
    private void ApplyBatch(LayoutBatchMsg batch)
    {
        bool preserveConnectorRaster = BatchPreservesConnectorRaster(batch);
        _dragOverrides.Clear();
        ClearSceneSettle();
        _recipes.ReplaceAll(batch.Recipes);

        _recipeSweepById.Clear();
        foreach (var recipe in batch.Recipes)
            _recipeSweepById[recipe.Id] = recipe.From.Union(recipe.To);

        _seen.Clear();
        foreach (var p in batch.Items)
        {
            _seen.Add(p.Id);
            if (!_items.TryGetValue(p.Id, out var f))
            {
                _items[p.Id] = f = new Item();
            }
            // An item's bounds come from its geometry's content rect, which OrSingle derives from
            // Bounds.
            var pg = p.Geometry.OrSingle(p.Bounds);
            f.Id = p.Id;
            f.Kind = p.Kind;
            f.Bounds = pg.Content;
            f.SweptBounds = SweptBoundsOf(p.Id, f.Bounds);
            f.Picture = p.Picture;
            f.Text = p.Text;
            f.SummaryText = p.SummaryText;
            f.Version = p.Version;
            f.Slices = p.Slices;
            f.Outline = p.Outline;
        }

        _removeBuffer.Clear();
        foreach (var id in _items.Keys)
            if (!_seen.Contains(id)) _removeBuffer.Add(id);
        foreach (var id in _removeBuffer) _items.Remove(id);
        _geometry = batch.Geometry;
        var connectors = _geometry.Connectors;
        _newConnectionIds.Clear();
        // New connections are ids in this batch that were absent from the previous one. A
        // connection that disappears and comes back counts as new again.
        for (int i = 0; i < connectors.Count; i++)
        {
            var cid = connectors[i].ConnectionId;
            if (!_knownConnectionIds.Contains(cid))
                _newConnectionIds.Add(cid);
        }

        _knownConnectionIds.Clear();
        for (int i = 0; i < connectors.Count; i++)
            _knownConnectionIds.Add(connectors[i].ConnectionId);
        // The grow-in clock restarts only for batches that contain growing bars. The reveal flag
        // is cleared whenever the new geometry carries a reveal.
        _emptySlotGrowActive = HasGrowingEmptySlotBars(_geometry);
        if (_emptySlotGrowActive) _emptySlotGrowStartTicks = RenderClock.NowTicks;
        _connectorRevealCacheSettled = _geometry.ConnectorReveal == null;
        RebuildSpatialIndex();
        if (!preserveConnectorRaster)
            _connectorCache.Invalidate();
    }

    /// <summary>
    /// The raster survives a batch only when nothing it drew can have moved. That needs the same
    /// connector list instance, no reveal before or after, no recipes before or after, no drag
    /// pins, and exactly the same item ids with unchanged content rects.
    /// </summary>
    private bool BatchPreservesConnectorRaster(LayoutBatchMsg batch)
    {
        var geom = batch.Geometry;
        if (!ReferenceEquals(geom.Connectors, _geometry.Connectors)) return false;
        // Rejects when either the incoming or the current geometry has a reveal.
        if ((geom.ConnectorReveal ?? _geometry.ConnectorReveal) != null) return false;
        if (batch.Recipes.Count > 0 || _recipes.Count > 0) return false;
        if (_dragOverrides.Count > 0) return false;
        if (batch.Items.Count != _items.Count) return false;
        foreach (var p in batch.Items)
        {
            if (!_items.TryGetValue(p.Id, out var f)) return false;
            var pg = p.Geometry.OrSingle(p.Bounds);
            if (pg.Content != f.Bounds) return false;
        }
        return true;
    }

    /// <summary>Committed rectangle unioned with its active recipe trajectory, so
    /// spatial lookups do not cull an item while it animates outside its
    /// committed rect.</summary>
    private Rect SweptBoundsOf(Guid id, Rect committed)
    {
        // Committed (0,0,100,50) with a recipe spanning (200,0,300,50) gives (0,0,300,50). Ids
        // without a recipe keep their committed rect.
        if (!_recipeSweepById.TryGetValue(id, out var recipe)) return committed;
        return committed.Union(recipe);
    }

    /// <summary>
    /// Rebuilds every quad tree from the current items and geometry. Connectors index the _items
    /// table directly, so every connector endpoint must be among the batch's items. Focus bodies
    /// without a matching item are left out.
    /// </summary>
    private void RebuildSpatialIndex()
    {
        _itemIndexBuildBuffer.Clear();
        _itemIndexBuildBuffer.AddRange(_items.Values);
        _itemIndex = QuadTree<Item>.Build(_itemIndexBuildBuffer, item => item.SweptBounds, 16, 8);

        _bandEntries.Clear();
        var bands = _geometry.Bands;
        for (int i = 0; i < bands.Count; i++)
        {
            var band = bands[i];
            var baseBand = SweptBoundsOf(band.Id, band.HeaderWorld);
            _bandEntries.Add(new GeometrySpatialEntry<TimestampBand>(baseBand, band, i));
        }

        _bandIndex = QuadTree<GeometrySpatialEntry<TimestampBand>>.Build(_bandEntries, e => e.Bounds, 16, 8);

        _connectorEntries.Clear();
        _connectorSegmentEntries.Clear();
        var connectors = _geometry.Connectors;
        for (int i = 0; i < connectors.Count; i++)
        {
            var connector = connectors[i];
            var from = _items[connector.FromId];
            var to = _items[connector.ToId];
            var baseRect = ReasonCardGeometry.ConnectorBounds(from.SweptBounds, to.SweptBounds, connector);
            // A connector animating through a recipe sweeps well outside its endpoints'
            // rects; fold the trajectory in so spatial culling keeps it on screen.
            if (_recipes.TryGetSweep(connector.ConnectionId, out var connectorSweep))
                baseRect = baseRect.Union(connectorSweep);
            var entry = new GeometrySpatialEntry<ConnectorSpec>(baseRect, connector, i);
            _connectorEntries.Add(entry);
            AddConnectorSpatialEntries(entry, from, to);
        }

        _connectorSegmentIndex = QuadTree<ConnectorSpatialEntry>.Build(
            _connectorSegmentEntries, entry => entry.Bounds, 16, 8);
        _connectorsWorldBounds = UnionConnectorBounds(_connectorEntries);

        _focusBodyEntries.Clear();
        var bodies = _geometry.FocusBodies;
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (_items.TryGetValue(body.FocusId, out var focusItem))
                _focusBodyEntries.Add(new GeometrySpatialEntry<FocusBodySpec>(focusItem.SweptBounds, body));
        }

        _focusBodyIndex = QuadTree<GeometrySpatialEntry<FocusBodySpec>>.Build(
            _focusBodyEntries, e => e.Bounds, 16, 8);
    }

    /// <summary>
    /// Replaces every index with an empty one built from cleared buffers, and invalidates the
    /// connector raster along with the connector bounds.
    /// </summary>
    private void ResetSpatialIndex()
    {
        _itemIndexBuildBuffer.Clear();
        _itemIndex = QuadTree<Item>.Build(_itemIndexBuildBuffer, item => item.SweptBounds, 16, 8);
        _bandEntries.Clear();
        _bandIndex = QuadTree<GeometrySpatialEntry<TimestampBand>>.Build(
            _bandEntries, e => e.Bounds, 16, 8);
        _connectorEntries.Clear();
        _connectorSegmentEntries.Clear();
        _connectorSegmentIndex = QuadTree<ConnectorSpatialEntry>.Build(
            _connectorSegmentEntries, entry => entry.Bounds, 16, 8);
        _connectorsWorldBounds = default;
        _connectorCache.Invalidate();
        _focusBodyEntries.Clear();
        _focusBodyIndex = QuadTree<GeometrySpatialEntry<FocusBodySpec>>.Build(
            _focusBodyEntries, e => e.Bounds, 16, 8);
        // A reset must not keep dead recipe ids.
        _recipeSweepById.Clear();
    }

    /// <summary>
    /// Indexes a connector by its card rect and by each curve's control box, so any visible piece
    /// makes it a candidate. While an endpoint animates, its whole swept bounds are indexed as
    /// well.
    /// </summary>
    private void AddConnectorSpatialEntries(
        GeometrySpatialEntry<ConnectorSpec> connectorEntry,
        Item from,
        Item to)
    {
        var spec = connectorEntry.Spec;
        var path = spec.Path;
        _connectorSegmentEntries.Add(new ConnectorSpatialEntry(path.ReasonCardWorld, connectorEntry));
        AddConnectorSegments(path.SourceSegments, connectorEntry);
        AddConnectorSegments(path.TargetSegments, connectorEntry);
        // An animating endpoint also indexes the connector's full swept bounds.
        if (from.SweptBounds != from.Bounds || to.SweptBounds != to.Bounds)
            _connectorSegmentEntries.Add(new ConnectorSpatialEntry(connectorEntry.Bounds, connectorEntry));
    }

    private void AddConnectorSegments(
        IReadOnlyList<ConnectorPathSegmentSpec> segments,
        GeometrySpatialEntry<ConnectorSpec> connectorEntry)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            AddConnectorCurve(
                new PointD(segment.StartX, segment.StartY),
                new PointD(segment.Control1X, segment.Control1Y),
                new PointD(segment.Control2X, segment.Control2Y),
                new PointD(segment.EndX, segment.EndY),
                connectorEntry);
        }
    }

    private void AddConnectorCurve(
        PointD start,
        PointD control1,
        PointD control2,
        PointD end,
        GeometrySpatialEntry<ConnectorSpec> connectorEntry)
    {
        // The curve's control-point box always contains the curve.
        var bounds = new CubicBezier(start, control1, control2, end).ControlBounds();
        _connectorSegmentEntries.Add(new ConnectorSpatialEntry(bounds, connectorEntry));
    }

    /// <summary>
    /// Swaps pictures and outline for a known id and ignores unknown ids. Bounds are untouched, so
    /// the indexes stay valid, but the raster is invalidated.
    /// </summary>
    private void ApplyContentUpdate(ContentUpdateMsg m)
    {
        // Swap in the new engine-owned pictures and record their version.
        if (!_items.TryGetValue(m.Id, out var f)) return;
        f.Picture = m.Picture;
        f.Text = m.Text;
        f.SummaryText = m.SummaryText;
        f.Version = m.Version;
        f.Outline = m.Outline;
        _connectorCache.Invalidate();
    }

    /// <summary>
    /// Item hover and connector hover are replaced together. A null connection id hands emphasis
    /// back to the selection.
    /// </summary>
    private void ApplyHover(HoverMsg m)
    {
        HoverId = m.Id;
        _hoverConnectionId = m.ConnectionId;
    }

    /// <summary>
    /// A null id list cancels every recipe. The ids are copied first, because cancelling modifies
    /// the recipe set.
    /// </summary>
    private void ApplyCancel(CancelTransitionsMsg m)
    {
        if (m.Ids == null)
        {
            _cancelBuffer.Clear();
            foreach (var id in _recipes.Ids) _cancelBuffer.Add(id);
            foreach (var id in _cancelBuffer) CancelOne(id, m.Mode);
        }
        else
        {
            foreach (var id in m.Ids) CancelOne(id, m.Mode);
        }
    }

    /// <summary>
    /// Snaps a recipe at the last frame time. If the id belongs to an item, its bounds become the
    /// committed rect returned by the cancel.
    /// </summary>
    private void CancelOne(Guid id, SnapMode mode)
    {
        if (!_recipes.TryCancel(id, mode, _lastNow, out var committedRect)) return;
        if (_items.TryGetValue(id, out var f))
        {
            f.Bounds = committedRect;
            _connectorCache.Invalidate();
        }
    }

    /// <summary>
    /// A reason card counts as settling while a recipe keyed by its connection id is active.
    /// </summary>
    private bool IsReasonCardSettling(Guid connectionId, long nowTicks) => _recipes.IsActive(connectionId, nowTicks);

    /// <summary>
    /// Draws a 3 px accent line across the card stack at the insertion height, in screen space.
    /// </summary>
    private void DrawReasonCardReorderInsertionLine(SKCanvas canvas)
    {
        var insertion = _reasonCardInsertion;
        if (insertion?.InsertionY is not { } insertionY) return;
        var left = Camera.ScreenPoint(new PointD(insertion.StackWorld.Left, insertionY));
        var right = Camera.ScreenPoint(new PointD(insertion.StackWorld.Right, insertionY));
        _borderPaint.Color = Sk(insertion.AccentColor);
        _borderPaint.StrokeWidth = 3;
        canvas.DrawLine(left, right, _borderPaint);
    }

    /// <summary>
    /// LOD fade for text, driven by the effective on-screen font size.
    /// </summary>
    private static float LodFadeOpacity(float fontSize)
        => LodMath.FadeOpacity(fontSize, 2f, 4f);

    /// <summary>
    /// Labels over 60 characters are cut through the cache. When centring, the baseline is the
    /// midpoint adjusted by the font metrics: top 100, bottom 140, ascent −10 and descent 3 give
    /// 123.5. A clip is applied only when a right and bottom edge are given and there is room
    /// beyond the padding.
    /// </summary>
    private void DrawLabel(SKCanvas canvas, string text, float screenX, float screenY, float fontSize, SKColor color, float pad, float? screenRight = null, float? screenBottom = null, bool bold = false, bool centerVertically = false)
    {
        if (string.IsNullOrEmpty(text) || fontSize <= 0) return;
        float fade = LodFadeOpacity(fontSize);
        if (fade <= 0) return;
        if (text.Length > 60) text = TruncateLabelCached(text);
        string family = _palette?.FontFamily ?? string.Empty;
        var font = GetFont(family, fontSize, bold);
        _textPaint.Color = fade < 1 ? WithAlpha(color, fade) : color;
        float baseline = centerVertically && screenBottom is { } bottom
            ? (screenY + bottom - font.Metrics.Ascent - font.Metrics.Descent) / 2
            : screenY + pad - font.Metrics.Ascent;
        if (screenRight is { } right && screenBottom is { } b && right > screenX + pad * 2 && b > screenY)
        {
            canvas.Save();
            canvas.ClipRect(
                new SKRect(screenX, screenY, right - pad, centerVertically ? b : b - pad),
                SKClipOperation.Intersect,
                antialias: true);
            _fallbackRuns.DrawText(canvas, text, screenX + pad, baseline, font, _textPaint, family, _resolveFallbackFont);
            canvas.Restore();
        }
        else
        {
            _fallbackRuns.DrawText(canvas, text, screenX + pad, baseline, font, _textPaint, family, _resolveFallbackFont);
        }
    }

    /// <summary>
    /// Wraps into at most maxLines lines, each 1.28 times the font height, and centres the block
    /// vertically inside the clipped rect. Ascent −9 and descent 3 give 15.36 per line, so three
    /// lines take 46.08.
    /// </summary>
    private void DrawWrappedLabel(SKCanvas canvas, string text, SKRect r, float fontSize, SKColor color, float pad, int maxLines, float lodFontSize)
    {
        if (string.IsNullOrEmpty(text) || fontSize <= 0) return;
        float fade = LodFadeOpacity(lodFontSize);
        if (fade <= 0) return;
        float maxWidth = r.Width - pad * 2;
        if (maxWidth <= 0) return;
        string family = _palette?.FontFamily ?? string.Empty;
        var font = GetFont(family, fontSize);
        _textPaint.Color = fade < 1 ? WithAlpha(color, fade) : color;
        var lines = WrapTextCached(text, font, fontSize, maxWidth, maxLines);
        float lineHeight = (font.Metrics.Descent - font.Metrics.Ascent) * 1.28f;
        float contentHeight = lineHeight * lines.Count;
        float y = r.Top + (r.Height - contentHeight) / 2 - font.Metrics.Ascent;
        canvas.Save();
        canvas.ClipRect(r, SKClipOperation.Intersect, antialias: true);
        for (int i = 0; i < lines.Count; i++)
        {
            _fallbackRuns.DrawText(canvas, lines[i], r.Left + pad, y, font, _textPaint, family, _resolveFallbackFont);
            y += lineHeight;
        }
        canvas.Restore();
    }

    /// <summary>
    /// Wrapped lines cached by text, half-point font size, 4 px width bucket
    /// and line budget.
    /// </summary>
    private List<string> WrapTextCached(string text, SKFont font, float fontSize, float maxWidth, int maxLines)
    {
        var key = (
            text,
#pragma warning disable CA2020 // MathF↔float conversions needed to pack the LOD-tier key ints.
            (int)MathF.Round(fontSize * 2),
            (int)MathF.Round(maxWidth / 4f),
#pragma warning restore CA2020
            maxLines);
        if (_wrappedReasonLines.TryGetValue(key, out var cached)) return cached;
        if (_wrappedReasonLines.Count >= WrappedLineCacheCap)
            _wrappedReasonLines.Clear();
        var source = text.Length > 60 ? text[..60] : text;
        return _wrappedReasonLines[key] = WrapText(source, font, maxWidth, maxLines);
    }

    /// <summary>
    /// Callers only pass text longer than 60 characters, so cutting to 60 is in range. The raw text
    /// is the key.
    /// </summary>
    private string TruncateLabelCached(string text)
    {
        if (_truncatedLabels.TryGetValue(text, out var truncated)) return truncated;
        if (_truncatedLabels.Count >= TruncatedLabelCacheCap)
            _truncatedLabels.Clear();
        return _truncatedLabels[text] = text[..60];
    }

    /// <summary>
    /// Greedy word wrap on spaces. A first word wider than the line is still placed on its own. If
    /// words remain once the line budget is used, characters are dropped from the last line until
    /// it fits with an ellipsis.
    /// </summary>
    private static List<string> WrapText(string text, SKFont font, float maxWidth, int maxLines)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = string.Empty;
        int wordIndex = 0;
        while (wordIndex < words.Length && lines.Count < maxLines)
        {
            var word = words[wordIndex];
            var candidate = current.Length == 0 ? word : current + " " + word;
            if (current.Length == 0 || font.MeasureText(candidate) <= maxWidth)
            {
                current = candidate;
                wordIndex++;
                continue;
            }
            lines.Add(current);
            current = string.Empty;
        }

        if (current.Length > 0 && lines.Count < maxLines) lines.Add(current);
        if (wordIndex < words.Length && lines.Count > 0)
        {
            var last = lines[^1];
            while (last.Length > 1 && font.MeasureText(last + "…") > maxWidth)
                last = last[..^1];
            lines[^1] = last.TrimEnd() + "…";
        }
        return lines;
    }

    /// <summary>
    /// Sizes are truncated to a tenth of a point so that near-equal sizes share a cached font:
    /// 11.37 becomes 11.3.
    /// </summary>
    private SKFont GetFont(string family, float size, bool bold = false)
    {
        float snappedSize = (int)(size * 10) / 10.0f;
        return _fonts.GetFont(family, snappedSize, bold);
    }

    private SKFont GetFallbackFont(SKTypeface typeface, float size)
    {
        float snappedSize = (int)(size * 10) / 10.0f;
        return _fonts.GetFont(typeface, snappedSize);
    }

    /// <summary>
    /// Channel-for-channel conversion. The overload below replaces the alpha entirely.
    /// </summary>
    private static SKColor Sk(RgbaColor c) => new(c.R, c.G, c.B, c.A);

    private static SKColor Sk(RgbaColor c, byte alpha) => new(c.R, c.G, c.B, alpha);
}
