namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Bounded-flush counters for the Skia font/draw caches the backend engines and their recorders share —
/// process-wide, so a recorder-side flush shows up in a backend's evidence too.
/// </summary>
/// <remarks>
/// The Skia caches counted here — <see cref="SkiaFontCache"/> and <see cref="GlyphImageCache"/> — are
/// key-equality memos bounded at a fixed cap that flush wholesale rather than evicting one entry. A flush is
/// a cheap refill on the next draw — never a correctness failure, since the caches are memos of pure
/// functions — so the counters exist for witnesses and churn diagnostics, not for handling.
/// </remarks>
public static class RenderCacheDiagnostics {
    /// <summary>
    /// Written only through Interlocked and read with Volatile, since recorders and engines on any
    /// thread share these counts.
    /// </summary>
    private static int _fontCacheFlushes;
    private static int _glyphImageFlushes;

    /// <summary>
    /// Cap-overflow flushes of the <see cref="SkiaFontCache"/> instances.
    /// </summary>
    public static int FontCacheFlushes {
        get {
            // A volatile read, so a reader on another thread sees the latest increment rather than
            // a stale cached value.
            return System.Threading.Volatile.Read(ref _fontCacheFlushes);
        }
    }

    /// <summary>Cap-overflow flushes of the <see cref="GlyphImageCache"/> behind stroke text runs.</summary>
    public static int GlyphImageFlushes {
        get {
            return System.Threading.Volatile.Read(ref _glyphImageFlushes);
        }
    }

    /// <summary>
    /// Called once per wholesale clear of a SkiaFontCache, not once per entry evicted.
    /// </summary>
    public static void RecordFontCacheFlush() {
        // An atomic increment, so concurrent flushes are not lost.
        _ = System.Threading.Interlocked.Increment(ref _fontCacheFlushes);
    }

    /// <summary>
    /// Counts wholesale flushes of the glyph image cache.
    /// </summary>
    public static void RecordGlyphImageFlush() {
        _ = System.Threading.Interlocked.Increment(ref _glyphImageFlushes);
    }
}
