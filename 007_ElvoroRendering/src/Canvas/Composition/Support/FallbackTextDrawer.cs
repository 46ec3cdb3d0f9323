using SkiaSharp;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Draws labels with a base typeface, splitting text into runs so characters the base lacks are
/// drawn with a per-block fallback typeface found through the default font manager.
/// </summary>
public static class FallbackTextDrawer
{
    // Non-private for Rendering.Tests (hypothesis 6).
    public static SKTypeface? TestBaseTypefaceOverride { get; set; }

    // ----- per-script fallback resolution cache -------------------------------
    // Keyed by the codepoint with its low 8 bits masked off: a codepoint class (one
    // 256-wide Unicode block). Bounded by the number of distinct scripts/emoji ranges a
    // session ever draws — a handful — never one entry per character.
    [AuditedCacheExemption("SKFontManager.MatchCharacter resolution cache, keyed by codepoint CLASS (256-wide Unicode block), not by codepoint: bounded by the number of distinct scripts/emoji ranges ever drawn in a session (a handful), never one entry per character.")]
    private static readonly Dictionary<int, SKTypeface> FallbackTypefaces = new();
    private static readonly object FallbackTypefacesGate = new();

    // ----- explicit family registration (hypothesis 9) ------------------------
    // Bounded by the number of distinct families any host registers ONCE at
    // startup — not by scene or session content.
    [AuditedCacheExemption("Family-name → registered SKTypeface memo, grown only by explicit RegisterTypeface calls (never by ordinary by-name resolution): bounded by the handful of distinct families any host ever registers at startup (today: one, the Web Viewer's embedded Inter).")]
    private static readonly Dictionary<string, SKTypeface> RegisteredTypefaces
        = new(StringComparer.Ordinal);
    private static readonly object RegisteredTypefacesGate = new();

    /// <summary>
    /// Registering the same family again replaces the earlier typeface; a family string that is
    /// null or empty, or bytes that do not parse, throws before anything is stored.
    /// </summary>
    public static void RegisterTypeface(string family, byte[] fontData)
    {
        ArgumentException.ThrowIfNullOrEmpty(family);
        ArgumentNullException.ThrowIfNull(fontData);
        // SKData.CreateCopy (not CreateReference) so the typeface owns its bytes
        // independently of the caller's array.
        var typeface = SKTypeface.FromData(SKData.CreateCopy(fontData))
            ?? throw new InvalidOperationException(
                $"SKTypeface.FromData could not parse the font bytes registered for '{family}'.");
        lock (RegisteredTypefacesGate)
        {
            RegisteredTypefaces[family] = typeface;
        }
    }

    /// <summary>
    /// Lookup order is test override, then a registered family, then the OS family-name lookup,
    /// then SKTypeface.Default, so the result is never null.
    /// </summary>
    public static SKTypeface ResolveBaseTypeface(string family)
    {
        if (TestBaseTypefaceOverride is not null) return TestBaseTypefaceOverride;
        // An explicitly registered family wins over the OS-named lookup (hypothesis
        // 9: SKTypeface.FromFamilyName returns null for a family the host OS has
        // never heard of — the wasm import-map case — and this method fell through
        // to SKTypeface.Default, which on the wasm font manager has no CJK/kana/
        // emoji glyphs: observable as empty boxes for a JP title).
        if (!string.IsNullOrEmpty(family))
        {
            lock (RegisteredTypefacesGate)
            {
                if (RegisteredTypefaces.TryGetValue(family, out var registered))
                {
                    return registered;
                }
            }
        }
        var typeface = string.IsNullOrEmpty(family) ? null : SKTypeface.FromFamilyName(family);
        return typeface ?? SKTypeface.Default;
    }

    /// <summary>
    /// Checks whole runes, not UTF-16 chars, so a surrogate pair such as an emoji is tested as one
    /// codepoint. Empty or null text counts as covered.
    /// </summary>
    public static bool IsFullyCovered(string text, SKTypeface typeface)
    {
        if (string.IsNullOrEmpty(text)) return true;
        foreach (var rune in text.EnumerateRunes())
        {
            if (!typeface.ContainsGlyph(rune.Value)) return false;
        }
        return true;
    }

    public readonly record struct TextRun(int Start, int Length, SKTypeface Typeface);

    /// <summary>
    /// Adjacent runes are grouped by whether the base has their glyph. A fallback run's typeface is
    /// taken from its first rune only, so later runes in the same run may belong to other blocks
    /// the typeface does not cover. Start and Length are UTF-16 offsets, ready for Substring.
    /// </summary>
    public static IReadOnlyList<TextRun> Segment(string text, SKTypeface baseTypeface)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<TextRun>();
        var runs = new List<TextRun>();
        int runStart = 0, index = 0; bool? runIsBase = null; SKTypeface? runTypeface = null;
        foreach (var rune in text.EnumerateRunes())
        {
            bool isBase = baseTypeface.ContainsGlyph(rune.Value);
            // The first rune opens the first run. Checking for null here means the final Add after
            // the loop always has a typeface.
            if (runIsBase is null) { runIsBase = isBase; runTypeface = isBase ? baseTypeface : ResolveFallback(rune.Value, baseTypeface); }
            else if (isBase != runIsBase) { runs.Add(new TextRun(runStart, index - runStart, runTypeface!)); runStart = index; runIsBase = isBase; runTypeface = isBase ? baseTypeface : ResolveFallback(rune.Value, baseTypeface); }
            // Advances by UTF-16 units, so a surrogate pair moves the index by 2.
            index += rune.Utf16SequenceLength;
        }
        // Closes the last run. Non-empty text always yields at least one run.
        runs.Add(new TextRun(runStart, index - runStart, runTypeface!));
        return runs;
    }

    /// <summary>
    /// Clears the low 8 bits, so U+3042 and U+30FF share the key 0x3000 and resolve once per
    /// 256-codepoint block.
    /// </summary>
    private const int CodepointClassMask = unchecked((int)0xFFFFFF00);

    public static SKTypeface ResolveFallback(int codepoint, SKTypeface baseTypeface)
    {
        int key = codepoint & CodepointClassMask;
        lock (FallbackTypefacesGate)
        {
            if (FallbackTypefaces.TryGetValue(key, out var cached)) return cached;
        }
        // The font manager is queried outside the lock, so two threads may both query for one
        // block. The second lock check keeps the first stored result, so every caller gets the
        // same typeface. When no match exists, the base typeface is cached for the whole block.
        var resolved = SKFontManager.Default.MatchCharacter(codepoint) ?? baseTypeface;
        lock (FallbackTypefacesGate)
        {
            if (FallbackTypefaces.TryGetValue(key, out var cached)) return cached;
            FallbackTypefaces[key] = resolved;
            return resolved;
        }
    }

    public static void DrawText(SKCanvas canvas, string text, float x, float baseline, SKFont baseFont,
        SKPaint paint, Func<SKTypeface, SKFont> getFallbackFont)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The common case where the base font covers every rune draws in one call without
        // segmenting.
        if (IsFullyCovered(text, baseFont.Typeface))
        {
            canvas.DrawText(text, x, baseline, SKTextAlign.Left, baseFont, paint);
            return;
        }
        float drawX = x;
        foreach (var run in Segment(text, baseFont.Typeface))
        {
            // Run typefaces are compared by reference, because Segment hands back the base
            // instance itself for covered runs.
            var font = ReferenceEquals(run.Typeface, baseFont.Typeface) ? baseFont
                : getFallbackFont(run.Typeface);
            var runText = text.Substring(run.Start, run.Length);
            canvas.DrawText(runText, drawX, baseline, SKTextAlign.Left, font, paint);
            // Each run starts where the previous one's measured advance ends, so kerning across
            // run boundaries is lost.
            drawX += font.MeasureText(runText);
        }
    }

    // One canvas's rendered-label blocks. A HOST OBJECT, not a process static — M-7: two
    // CanvasBackendSessions used to poison each other through the old static blob cache, whose
    // fallback path dereferenced a disposed typeface (tolerant runtime, fatal native Skia). The
    // field is only touched under the canvas lock, which DrawingCache.Clear, Release and Session.Dispose all
    // now serialize with (Release/Dispose previously reached this GC-internal clear unlocked).
    public sealed class RunCache
    {
        /// <summary>
        /// Caps each dictionary separately. Reaching the cap clears that whole table instead of
        /// evicting single entries.
        /// </summary>
        private const int RunCacheCap = 256;
        // user contract under its M-7 fix — run memo and blob memo are independent, bounded, and a
        // full-but-below-cap blob table must never erase runs another in-flight label still draws

        [AuditedCacheExemption("Render-side label cache bounded by the distinct (text, family, whole-pixel size) label combinations actually drawn, capped at RunCacheCap entries. Cleared (never disposed) on overflow: this cache only BORROWS SKFont references from the caller's own font cache (baseFont / getFallbackFont) and never owns or disposes them, so clearing is always safe regardless of what else may reference those fonts. Stays empty for fully-covered labels (the fast-path bailout never populates it), so in practice it holds only the rare non-ASCII-titled items on screen.")]
        private readonly Dictionary<(string Text, string Family, int PxSize), IReadOnlyList<DrawRun>> _runs = new();

        [AuditedCacheExemption("Render-side shaped-text-blob cache, same (text, family, whole-pixel size) key space and RunCacheCap bound as _runs. Blobs ARE owned (SKTextBlob.Create) — explicitly Disposed on overflow eviction and on Clear(), never left for the GC/finalizer, since nothing else keeps the native handle alive.")]
        private readonly
            Dictionary<(string Text, string Family, int PxSize), CachedBlob> _blobs = new();

        public readonly record struct DrawRun(string Text, SKFont Font);

        public void DrawText(SKCanvas canvas, string text, float x, float baseline, SKFont baseFont,
            SKPaint paint, string familyKey, Func<SKTypeface, float, SKFont> getFallbackFont)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The size is rounded to whole pixels, so 11.6 and 12.4 both use key 12 and share the
            // cached result built at whichever size was seen first.
            var key = (text, familyKey, PxSize: (int)MathF.Round(baseFont.Size));
            // A cached blob means the label was fully covered when it was built, so the coverage
            // check is skipped.
            if (_blobs.TryGetValue(key, out var cached))
            {
                canvas.DrawText(cached.Blob, x, baseline, paint);
                return;
            }
            if (IsFullyCovered(text, baseFont.Typeface))
            {
                var blob = GetOrBuildBlob(text, familyKey, baseFont);
                canvas.DrawText(blob.Blob, x, baseline, paint);
                return;
            }
            if (!_runs.TryGetValue(key, out var runs))
            {
                // Only the run table is cleared here. The stored fonts are borrowed, so nothing is
                // disposed.
                if (_runs.Count >= RunCacheCap) _runs.Clear();
                var built = new List<DrawRun>();
                foreach (var run in Segment(text, baseFont.Typeface))
                {
                    var font = ReferenceEquals(run.Typeface, baseFont.Typeface) ? baseFont
                        : getFallbackFont(run.Typeface, baseFont.Size);
                    built.Add(new DrawRun(text.Substring(run.Start, run.Length), font));
                }
                runs = built;
                _runs[key] = runs;
            }
            float drawX = x;
            foreach (var r in runs)
            {
                canvas.DrawText(r.Text, drawX, baseline, SKTextAlign.Left, r.Font, paint);
                drawX += r.Font.MeasureText(r.Text);
            }
        }

        public float MeasureCached(string text, string familyKey, SKFont baseFont)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            var key = (text, familyKey, PxSize: (int)MathF.Round(baseFont.Size));
            // Mixed-coverage text is measured by summing its runs, as DrawText advances.
            if (_blobs.TryGetValue(key, out var cached)) return cached.Width;
            // Only fully-covered labels are drawn via the cached blob (the fast path in DrawText), so
            // their width must be measured with the SAME rule: the _runs path measures each
            // styled run separately and sums the results, which rounds differently for
            // kerned/shaped (mixed-run) text.
            if (!IsFullyCovered(text, baseFont.Typeface)) return MeasureRuns(text, key, baseFont);
            return GetOrBuildBlob(text, familyKey, baseFont).Width;
        }

        private float MeasureRuns(string text, (string Text, string Family, int PxSize) key, SKFont baseFont)
        {
            float width = 0f;
            if (_runs.TryGetValue(key, out var runs))
            {
                foreach (var r in runs) width += r.Font.MeasureText(r.Text);
                return width;
            }
            foreach (var run in Segment(text, baseFont.Typeface))
            {
                var runText = text.Substring(run.Start, run.Length);
                if (ReferenceEquals(run.Typeface, baseFont.Typeface))
                {
                    width += baseFont.MeasureText(runText);
                    continue;
                }
                using var font = new SKFont(run.Typeface, baseFont.Size, baseFont.ScaleX, baseFont.SkewX);
                width += font.MeasureText(runText);
            }
            return width;
        }

        private readonly record struct CachedBlob(SKTextBlob Blob, float Width);

        private CachedBlob GetOrBuildBlob(string text, string familyKey, SKFont font)
        {
            var key = (text, familyKey, PxSize: (int)MathF.Round(font.Size));
            if (_blobs.TryGetValue(key, out var hit)) return hit;
            if (_blobs.Count >= RunCacheCap)
            {
                // Blobs are native objects owned by this cache, so they are disposed before the
                // clear. A blob handed out earlier is invalid after this point.
                foreach (var old in _blobs.Values) old.Blob.Dispose();
                _blobs.Clear();
            }
            // The width is measured once at build time, so later MeasureCached hits cost nothing.
            var width = font.MeasureText(text);
            var blob = SKTextBlob.Create(text, font, SKPoint.Empty)
                ?? throw new InvalidOperationException(
                    $"SKTextBlob.Create returned null for non-empty, fully-covered text " +
                    $"(length {text.Length}, family '{familyKey}').");
            var entry = new CachedBlob(blob, width);
            _blobs[key] = entry;
            return entry;
        }
        /// <summary>
        /// Disposes every owned blob. Run entries hold borrowed fonts and are only dropped.
        /// </summary>
        internal void Clear()
        {
            _runs.Clear();
            foreach (var blob in _blobs.Values) blob.Blob.Dispose();
            _blobs.Clear();
        }
    }
}
