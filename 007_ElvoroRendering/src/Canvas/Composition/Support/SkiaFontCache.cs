using SkiaSharp;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Memoizes the host's text handles by value, so the drawing engines share one resolution path and the caches
/// are cross-frame. Bounded caches flush wholesale on overflow rather than evicting one entry (clearing, never
/// disposing, since a caller may still hold a fetched font), and <see cref="Dispose"/> releases every cached
/// font. Exact match only — no size snapping.
/// </summary>
internal sealed class SkiaFontCache : IDisposable {
    /// <summary>
    /// Font-cache cap; flushes wholesale on overflow. The bounded key space is (rendered family, size, bold),
    /// so flushes come only from pathological transition churn.
    /// </summary>
    private const int DefaultCap = 128;
    /// <summary>
    /// The cap is fixed at construction; a cap of 0 or less clears the font cache before every
    /// miss.
    /// </summary>
    private readonly int _cap;
    // Typeface-by-family memo, unbounded but intentionally: keyed by family string, the set is one
    // base typeface per distinct family an owner ever resolves — a handful in practice. (Unlike the
    // font cache below it holds no per-call-site size combinatorics, so it has no eviction.)
    [AuditedCacheExemption("Typeface-by-family memo; bounded by the handful of distinct families an owner ever resolves.")]
    private readonly Dictionary<string, SKTypeface> _typefaces = [];
    /// <summary>
    /// Distinct float sizes are distinct keys, so 12f and 12.0001f each take their own slot toward
    /// the cap.
    /// </summary>
    [AuditedCacheExemption("Render/recorder font cache bounded by distinct (family, size, bold) combinations, capped at the constructor's cap; cleared (never disposed) on overflow because a fetched SKFont may still be referenced by the caller's own cross-frame replay (e.g. FallbackTextDrawer.RunCache).")]
    private readonly Dictionary<(string family, float size, bool bold), SKFont> _fonts = [];

    public SkiaFontCache(int cap = DefaultCap) {
        this._cap = cap;
    }

    /// <summary>Returns the resolved base typeface for <paramref name="family"/>, memoized.</summary>
    public SKTypeface GetTypeface(string family) {
        // A family is resolved once and then reused for the cache's lifetime, because only Dispose
        // clears the memo.
        return this._typefaces.TryGetValue(family, out SKTypeface? cached)
            ? cached
                : (this._typefaces[family] = FallbackTextDrawer.ResolveBaseTypeface(family));
    }

    /// <summary>
    /// Returns the memoized font for <paramref name="family"/> at <paramref name="size"/> (resolving the family
    /// through <see cref="FallbackTextDrawer.ResolveBaseTypeface"/>), with <paramref name="bold"/> emboldening
    /// applied.
    /// </summary>
    public SKFont GetFont(string family, float size, bool bold = false) {
        (string, float, bool) key = (family, size, bold);
        // A hit never counts toward the cap and never flushes.
        if (this._fonts.TryGetValue(key, out SKFont? cached))
            return cached;
        // The cache is cleared only on a miss when full, so with a cap of 128 the 129th distinct
        // key empties the cache and then becomes its only entry.
        if (this._fonts.Count >= this._cap) {
            RenderCacheDiagnostics.RecordFontCacheFlush();
            // Cleared without disposing, since callers may still hold these SKFont instances.
            this._fonts.Clear();
        }

        // Bold is applied by synthetic emboldening of the base typeface, not by resolving a bold
        // face.
        SKFont font = new(this.GetTypeface(family), size) { Embolden = bold };
        return this._fonts[key] = font;
    }

    /// <summary>
    /// Returns the memoized font for an arbitrary <paramref name="typeface"/> at <paramref name="size"/> — the
    /// renderer resolves a text's whole fallback run itself, so it has one typeface in hand (keyed by its
    /// family, never embolden-swapped).
    /// </summary>
    public SKFont GetFont(SKTypeface typeface, float size) {
        (string, float, bool) key = (typeface.FamilyName, size, false);
        // The key uses the family name with bold false, so it shares a slot with the family
        // overload's non-bold font, and two typefaces of the same family collide.
        if (this._fonts.TryGetValue(key, out SKFont? cached))
            return cached;
        if (this._fonts.Count >= this._cap) {
            RenderCacheDiagnostics.RecordFontCacheFlush();
            this._fonts.Clear();
        }

        // The passed typeface is used as given, without resolving it through the typeface memo.
        return this._fonts[key] = new SKFont(typeface, size);
    }

    /// <inheritdoc />
    public void Dispose() {
        // Releases the cached font handles; the typeface memo is only forgotten.
        foreach (SKFont font in this._fonts.Values)
            font.Dispose();
        // The typefaces are not disposed here, only forgotten; after Dispose the cache can still
        // be used and will refill.
        this._fonts.Clear();
        this._typefaces.Clear();
    }
}
