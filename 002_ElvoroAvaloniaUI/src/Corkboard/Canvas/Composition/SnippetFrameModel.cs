/*
 * Keeps a render-side copy of corkboard snippets, connections and background elements, and draws
 * them onto a Skia canvas through the prelude's camera. Messages passed to Handle change that
 * state: a SnippetBatchMsg replaces it wholesale, while drag, group-drag, content, exclusion,
 * effect and reset messages patch it between batches. Render reads the state in a fixed layer
 * order: frames, connectors, resting snippets, dragged snippets, promoted effect targets, then
 * non-frame background text. World rectangles are mapped to screen space with the shared camera.
 * Paints, fonts, paths and scratch buffers live in fields, are reused across frames and are
 * released together in Dispose.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using SkiaSharp;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Geometry;
using Point = Avalonia.Point;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Composition;

/// <summary>
/// Holds native Skia paints, fonts and a path in its fields, plus the pictures attached to its
/// items, so Dispose has to run once the model stops rendering.
/// </summary>
public sealed class SnippetFrameModel : IDisposable
{
    /// <summary>
    /// The stroke width stays at one screen pixel at every zoom, because it is never scaled; its
    /// colour is overwritten with each snippet's border colour before drawing.
    /// </summary>
    private readonly SKPaint _borderPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };

    /// <summary>
    /// A copy of the batch's links, kept in batch order, which is also the order connectors are
    /// drawn in.
    /// </summary>
    private readonly List<ConnectionLink> _connections = new();
    /// <summary>
    /// Kept in step with _backgroundElementIndexes: every write to one list position has to go
    /// through the index stored for that id, so both are cleared and refilled together.
    /// </summary>
    private readonly List<BackgroundElementPlacement> _backgroundElements = new();

    [AuditedCacheExemption("Render-side background index, replaced with every full corkboard batch.")]
    private readonly Dictionary<Guid, int> _backgroundElementIndexes = new();

    /// <summary>
    /// Fill and stroke colours for frames are assigned per element just before drawing, so the
    /// paint carries no element state between frames.
    /// </summary>
    private readonly SKPaint _backgroundFillPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Fill
    };

    private readonly SKPaint _backgroundStrokePaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke
    };

    /// <summary>
    /// The text colour is set from each background element before its title or body text is drawn.
    /// </summary>
    private readonly SKPaint _backgroundTextPaint = new()
    {
        IsAntialias = true
    };

    /// <summary>
    /// The size of 18 only holds until the first draw: DrawBackgroundElements overwrites Size on
    /// whichever of the four fonts it picks, from the camera scale and the element's font size.
    /// </summary>
    private readonly SKFont _backgroundFont = new(SKTypeface.Default, 18, 1f, 0f);

    private readonly SKFont _backgroundBoldFont = new(
        SKTypeface.FromFamilyName(
            SKTypeface.Default.FamilyName,
            SKFontStyle.Bold),
        18, 1f, 0f);

    private readonly SKFont _backgroundItalicFont = new(
        SKTypeface.FromFamilyName(
            SKTypeface.Default.FamilyName,
            SKFontStyle.Italic),
        18, 1f, 0f);

    private readonly SKFont _backgroundBoldItalicFont = new(
        SKTypeface.FromFamilyName(
            SKTypeface.Default.FamilyName,
            SKFontStyle.BoldItalic),
        18, 1f, 0f);

    /// <summary>
    /// Round caps keep the ends of thick connectors smooth; the shader and stroke width are
    /// assigned right before each draw, and the shader is reset to null afterwards.
    /// </summary>
    private readonly SKPaint _connPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round
    };

    /// <summary>
    /// Scratch path rebuilt in screen coordinates for any connector whose cached visual is missing
    /// or stale.
    /// </summary>
    private readonly SKPath _connPath = new();

    [AuditedCacheExemption("Connector visual cache, wholesale-rebuilt (every entry disposed first) in ApplyBatch.")]
    private readonly Dictionary<Guid, ConnectorVisual> _connectorVisuals = new();

    /// <summary>
    /// Per-item visual effects keyed by snippet id; it decides which ids are promoted above the
    /// normal draw order and draws layers below and above a snippet's body.
    /// </summary>
    private readonly ItemEffectStack<Guid> _effects = new();

    /// <summary>
    /// Ids in this set are skipped by both snippet passes and by the promoted pass. Only ids
    /// already present in _items can be added, and every batch or reset clears the set.
    /// </summary>
    private readonly HashSet<Guid> _excluded = new();

    /// <summary>
    /// Two-slot scratch array reused for the from and to colours of each gradient, so building a
    /// shader does not allocate a colour array.
    /// </summary>
    private readonly SKColor[] _gradientColors = new SKColor[2];
    /// <summary>
    /// Snippet and background ids moving together in a group drag; both sets share one delta, added
    /// to their stored bounds by LiveRect and LiveBackgroundRect.
    /// </summary>
    private readonly HashSet<Guid> _groupDragIds = new();
    private readonly HashSet<Guid> _groupDragBackgroundIds = new();

    /// <summary>
    /// Item instances are reused across batches when the id survives, so a snippet's object stays
    /// the same while its fields are overwritten.
    /// </summary>
    [AuditedCacheExemption("Render-side snippet table, reconciled by full-batch replace (ApplyBatch prunes absentees).")]
    private readonly Dictionary<Guid, Item> _items = new();

    /// <summary>
    /// Draw order for snippets, back to front, taken as-is from the latest batch.
    /// </summary>
    private readonly List<Guid> _order = new();
    /// <summary>
    /// Shared between two uses: flat bodies set its colour to the body colour, and faded pictures
    /// set it to white with the fade alpha. Each use assigns Color first.
    /// </summary>
    private readonly SKPaint _picturePaint = new() { IsAntialias = true };

    /// <summary>
    /// Handles the messages common to composition models and supplies the camera, the viewport size
    /// and the Suspended flag read here.
    /// </summary>
    private readonly FrameMessagePrelude _prelude = new();
    /// <summary>
    /// Reused buffers: promoted ids for the current frame, ids to prune after a batch, and ids seen
    /// in the batch being applied.
    /// </summary>
    private readonly List<Guid> _promotedBuffer = new();

    private readonly List<Guid> _removeBuffer = new();
    private readonly HashSet<Guid> _seen = new();

    // Wrapped lines keyed by the text plus quantized font size and width, so a
    // resize or zoom change re-wraps while steady rendering reuses the lists.
    [AuditedCacheExemption("Wrapped background-element lines keyed by (text, quantized font size, quantized width); cleared wholesale at its cap — bounded by visible frames/labels times zoom buckets, never per frame.")]
    private readonly Dictionary<(string Text, int FontKey, int WidthKey), List<BackgroundTextLine>>
        _wrappedBackgroundLines = new();

    // Single-line titles keyed by the authored string after newline cleansing.
    [AuditedCacheExemption("Newline-sanitized single-line titles keyed by the authored string; cleared wholesale at its cap — bounded by distinct visible titles, never per frame.")]
    private readonly Dictionary<string, string> _sanitizedTitles = new();

    /// <summary>
    /// Group-drag offset in world units, added to the stored bounds of every id in the two
    /// group-drag sets; it is reset to zero whenever a group drag is cleared.
    /// </summary>
    private int _groupDragDeltaX;
    private int _groupDragDeltaY;

    // Past this many cached entries the dictionary is cleared wholesale:
    // rendering re-wraps the visible frames, so nothing is lost but a handful
    // of re-measurements.
    private const int BackgroundTextCacheCap = 256;

    /// <summary>
    /// Read through the prelude on each access, so camera messages handled there take effect on the
    /// next render without any copy here.
    /// </summary>
    private CameraState Camera => _prelude.Camera;
    public bool Suspended => _prelude.Suspended;
    public int SnippetCount => _items.Count;
    public int ConnectionCount => _connections.Count;
    public int BackgroundElementCount => _backgroundElements.Count;
    public int EffectChannelCount => _effects.ChannelCount;

    /// <summary>
    /// A suspended model never asks for animation frames, even when effects are still running.
    /// </summary>
    public bool ShouldAnimate(long nowTicks) => !Suspended && _effects.ShouldAnimate(nowTicks);

    public bool IsExcluded(Guid id) => _excluded.Contains(id);

    /// <summary>
    /// Returns the live rectangle, so during a group drag it includes the current delta rather than
    /// the stored bounds.
    /// </summary>
    public Rect? RectOf(Guid id) =>
        _items.TryGetValue(id, out var item) ? LiveRect(id, item) : null;

    /// <summary>
    /// Looks the element up through the index table, so ids from before the latest batch or reset
    /// resolve to null.
    /// </summary>
    public Rect? BackgroundRectOf(Guid id) =>
        _backgroundElementIndexes.TryGetValue(id, out var index)
            ? LiveBackgroundRect(_backgroundElements[index])
            : null;

    // The cached picture's version and the native box it was rendered at.
    public (int Version, Rect Native)? ContentOf(Guid id) =>
        _items.TryGetValue(id, out var item) ? (item.Version, item.Native) : null;

    /// <summary>
    /// Returns true when the message was consumed by the prelude or one of the cases below, and
    /// false only for types neither knows, so a caller can pass the message on.
    /// </summary>
    public bool Handle(object message)
    {
        // Common messages go to the prelude first; when it consumes one, none of the cases below
        // see it.
        if (_prelude.HandleCommon(message))
        {
            return true;
        }

        switch (message)
        {
            case SnippetBatchMsg snippetBatch:
                ApplyBatch(snippetBatch);
                break;
            // A single-card drag overwrites the stored rectangle and marks the card pinned, which
            // moves it into Render's second pass so it draws above resting cards until the next
            // batch clears the flag.
            case DragPositionMsg drag:
                if (_items.TryGetValue(drag.Id, out var item))
                {
                    item.Rect = drag.Rect;
                    item.Pinned = true;
                }

                break;
            case SnippetGroupDragStartMsg groupStart:
                // Starting a new group drag drops any previous membership and delta first, so ids
                // from an earlier gesture cannot keep moving.
                ClearGroupDrag();
                for (var i = 0; i < groupStart.Ids.Count; i++)
                {
                    var id = groupStart.Ids[i].Value;
                    // Ids unknown to this model are ignored, so the drag sets only ever hold
                    // snippets and elements that can be drawn.
                    if (_items.ContainsKey(id))
                    {
                        _groupDragIds.Add(id);
                    }
                }

                // Background ids are optional on this message; when absent, only snippets follow
                // the delta.
                if (groupStart.BackgroundIds is { } backgroundIds)
                {
                    for (var i = 0; i < backgroundIds.Count; i++)
                    {
                        var backgroundId = backgroundIds[i];
                        if (_backgroundElementIndexes.ContainsKey(backgroundId))
                        {
                            _groupDragBackgroundIds.Add(backgroundId);
                        }
                    }
                }

                break;
            case SnippetGroupDragDeltaMsg delta:
                // The delta is absolute from the drag's start, not incremental: each message
                // replaces the previous offset. For example, deltas of (10, 0) then (25, 5) leave
                // items 25 right and 5 down, not 35.
                _groupDragDeltaX = delta.DeltaX;
                _groupDragDeltaY = delta.DeltaY;
                break;
            case SnippetGroupDragEndMsg:
                ClearGroupDrag();
                break;
            case BackgroundPositionMsg background:
                if (_backgroundElementIndexes.TryGetValue(background.Id, out var index))
                {
                    // Placements are replaced with a copy carrying the new bounds, written back at
                    // the same list position so the index table stays valid.
                    _backgroundElements[index] = _backgroundElements[index] with { Bounds = background.Bounds };
                }

                break;
            case SnippetContentMsg content:
            {
                // Content for an id not in the current batch is dropped. Native records the box
                // the picture was rendered at, which DrawSnippetBody scales from.
                if (_items.TryGetValue(content.Id.Value, out var entry))
                {
                    entry.Picture = content.Picture;
                    entry.Version = content.Version;
                    entry.Native = content.NativeBounds;
                }

                break;
            }
            case SnippetExcludeMsg exclusion:
            {
                var id = exclusion.Id.Value;
                // Excluding needs a known id, while un-excluding removes unconditionally, so a
                // stale un-exclude is harmless.
                if (exclusion.Excluded)
                {
                    if (!_items.ContainsKey(id))
                    {
                        break;
                    }

                    _excluded.Add(id);
                }
                else
                {
                    _excluded.Remove(id);
                }

                break;
            }
            case ItemEffectsMsg effects:
                // Effects are stamped with the render clock when they arrive, which ShouldAnimate
                // and the draw calls later compare against.
                _effects.Set(effects, RenderClock.NowTicks);
                break;
            // Drops all world state, including cached connector visuals, which are disposed before
            // the table is cleared.
            case ResetMsg:
                _items.Clear();
                _order.Clear();
                _connections.Clear();
                _backgroundElements.Clear();
                _backgroundElementIndexes.Clear();
                _excluded.Clear();
                ClearConnectorVisuals();
                ClearGroupDrag();
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// The batch is authoritative: items, order, connections and background elements all end up
    /// matching it, and any exclusion or group drag in progress is cancelled.
    /// </summary>
    private void ApplyBatch(SnippetBatchMsg batch)
    {
        // Replace the full world state.
        _excluded.Clear();
        ClearGroupDrag();
        _order.Clear();
        // _seen collects the batch's ids so the prune step below can find items that the batch no
        // longer contains.
        _seen.Clear();

        foreach (var placement in batch.Snippets)
        {
            var id = placement.Id.Value;
            _seen.Add(id);
            _order.Add(id);

            // An existing Item is reused and overwritten field by field; Rect and Native both
            // start at the batch bounds, and Pinned is cleared so a finished single drag returns
            // to the normal pass.
            if (!_items.TryGetValue(id, out var item))
            {
                _items[id] = item = new Item();
            }

            item.Rect = placement.Bounds;
            item.Native = placement.Bounds;
            item.Picture = placement.Picture;
            item.Version = placement.Version;
            item.Border = new SKColor(
                placement.BorderColor.R, placement.BorderColor.G, placement.BorderColor.B, placement.BorderColor.A);
            item.Body = new SKColor(placement.BodyColor.R, placement.BodyColor.G, placement.BodyColor.B,
                placement.BodyColor.A);
            item.IsImage = placement.IsImage;
            item.Pinned = false;
        }

        // Absent ids are gathered into a buffer first because removing keys from _items while
        // enumerating its Keys would throw.
        _removeBuffer.Clear();
        foreach (var id in _items.Keys)
        {
            if (!_seen.Contains(id))
            {
                _removeBuffer.Add(id);
            }
        }

        foreach (var id in _removeBuffer)
        {
            _items.Remove(id);
        }

        _connections.Clear();
        for (var i = 0; i < batch.Connections.Count; i++)
        {
            _connections.Add(batch.Connections[i]);
        }

        // Has to run after the item loop and prune, because connector visuals are built from the
        // items' fresh rectangles and links to pruned ids are skipped.
        RebuildConnectorVisuals();

        // Lookup table only. A full corkboard replace clears the table so
        // deleted elements cannot leave stale drag targets behind.
        _backgroundElements.Clear();
        _backgroundElementIndexes.Clear();
        if (batch.BackgroundElements is { } backgroundElements)
        {
            // Each element id maps to its list position; if an id appears twice, the later
            // position wins in the index while both placements stay in the list.
            for (var i = 0; i < backgroundElements.Count; i++)
            {
                _backgroundElementIndexes[backgroundElements[i].Id] = i;
                _backgroundElements.Add(backgroundElements[i]);
            }
        }
    }

    /// <summary>
    /// Layering is fixed: frames at the bottom, then connectors, resting snippets, pinned or
    /// group-dragged snippets, promoted effect targets, and finally free text elements above
    /// everything.
    /// </summary>
    public void Render(SKCanvas canvas, long nowTicks = 0)
    {
        if (Suspended)
        {
            return;
        }

        DrawBackgroundElements(canvas, true);
        DrawConnections(canvas);

        // Read once per frame, so when no effects have targets every promotion check and effect
        // draw call is skipped.
        var hasEffects = _effects.HasTargets;

        for (var i = 0; i < _order.Count; i++)
        {
            var id = _order[i];
            // First pass: resting snippets only. Dragged and excluded ones are skipped here, and
            // dragged ones come back in the second pass.
            if (!_items.TryGetValue(id, out var item) || IsDragPinned(id, item) || _excluded.Contains(id))
            {
                continue;
            }

            // Promoted ids are left out of both passes because DrawPromotedEffects draws them
            // last.
            if (hasEffects && _effects.IsPromoted(id))
            {
                continue;
            }

            DrawSnippet(canvas, id, item, nowTicks, hasEffects);
        }

        for (var i = 0; i < _order.Count; i++)
        {
            var id = _order[i];
            // Second pass mirrors the first but keeps only dragged snippets, so a card being moved
            // is never hidden under a resting neighbour.
            if (!_items.TryGetValue(id, out var item) || !IsDragPinned(id, item) || _excluded.Contains(id))
            {
                continue;
            }

            if (hasEffects && _effects.IsPromoted(id))
            {
                continue;
            }

            DrawSnippet(canvas, id, item, nowTicks, hasEffects);
        }

        DrawPromotedEffects(canvas, nowTicks);
        DrawBackgroundElements(canvas, false);
    }

    /// <summary>
    /// Called twice per frame with frames true and then false, so each element is drawn in exactly
    /// one of the two layers.
    /// </summary>
    private void DrawBackgroundElements(SKCanvas canvas, bool frames)
    {
        for (var i = 0; i < _backgroundElements.Count; i++)
        {
            var element = _backgroundElements[i];
            if (element.IsFrame != frames)
            {
                continue;
            }

            var world = LiveBackgroundRect(element);
            // Off-screen elements are culled before any paint or font state changes.
            if (!RectVisible(world))
            {
                continue;
            }

            var screen = Camera.ScreenRect(world);
            _backgroundTextPaint.Color = Sk(element.TextColor);
            // Picks one of the four preloaded typefaces from the bold and italic flags, then
            // resizes that shared font for this element; the size therefore has to be set every
            // time before use.
            var font = element.Bold
                ? element.Italic ? _backgroundBoldItalicFont : _backgroundBoldFont
                : element.Italic ? _backgroundItalicFont : _backgroundFont;
            font.Size = (float)SnippetLayer.BackgroundScreenFontSize(Camera.Scale, element.FontSize);
            if (element.IsFrame)
            {
                _backgroundFillPaint.Color = Sk(element.FillColor);
                _backgroundStrokePaint.Color = Sk(element.StrokeColor);
                _backgroundStrokePaint.StrokeWidth = 1.5f;
                canvas.DrawRoundRect(screen, 8, 8, _backgroundFillPaint);
                canvas.DrawRoundRect(screen, 8, 8, _backgroundStrokePaint);
                // Frames draw only a one-line title in a strip 10 pixels in from the sides, 6 from
                // the top, and one line high at 1.2 times the font size.
                DrawBackgroundTitle(
                    canvas,
                    element.Text,
                    new SKRect(screen.Left + 10, screen.Top + 6, screen.Right - 10,
                               screen.Top + 6 + font.Size * 1.2f),
                    font,
                    element.Alignment);
            }
            else
            {
                // Text elements wrap their text inside an 8-pixel inset on all four sides.
                DrawBackgroundText(
                    canvas, element.Text, new SKRect(
                        screen.Left + 8,
                        screen.Top + 8,
                        screen.Right - 8,
                        screen.Bottom - 8), font, element.Alignment);
            }
        }
    }

    private void DrawBackgroundTitle(SKCanvas canvas, string text, SKRect bounds, SKFont font,
        CorkboardTextAlignment alignment)
    {
        // Empty text and strips of zero or negative width draw nothing, which also covers frames
        // narrower than their 20 pixels of side insets.
        if (string.IsNullOrEmpty(text) || bounds.Width <= 0)
        {
            return;
        }

        var (x, align) = alignment switch
        {
            CorkboardTextAlignment.Center => (bounds.MidX, SKTextAlign.Center),
            CorkboardTextAlignment.Right => (bounds.Right, SKTextAlign.Right),
            _ => (bounds.Left, SKTextAlign.Left)
        };
        // The clip keeps long titles inside the strip; Save and Restore confine it to this call.
        canvas.Save();
        canvas.ClipRect(bounds, SKClipOperation.Intersect);
        canvas.DrawText(SanitizedTitle(text), x, bounds.Top + font.Size, align, font, _backgroundTextPaint);
        canvas.Restore();
    }

    private void DrawBackgroundText(SKCanvas canvas, string text, SKRect bounds, SKFont font,
        CorkboardTextAlignment alignment)
    {
        // Returns early for insets that collapse to nothing, so wrapping never runs against a zero
        // or negative width.
        if (string.IsNullOrEmpty(text) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var lines = WrapBackgroundTextCached(text, font, bounds.Width);
        var lineHeight = font.Size * 1.2f;
        var totalHeight = lines.Count * lineHeight;
        // Centres the block vertically but never lets the first baseline sit above one font size
        // below the top. With a font size of 20, three lines of 24 in a box 100 tall start at 34;
        // ten lines would give -50, so the start clamps to 20 and the block is top-aligned.
        var baseline = bounds.Top + Math.Max(font.Size, (bounds.Height - totalHeight) / 2 + font.Size);

        canvas.Save();
        canvas.ClipRect(bounds, SKClipOperation.Intersect);
        // Stops once a baseline passes one font size below the bottom edge, so lines far outside
        // the clip are not issued.
        for (var i = 0; i < lines.Count && baseline <= bounds.Bottom + font.Size; i++)
        {
            var line = lines[i];
            // Justify spreads only lines that have at least two words and do not end a paragraph;
            // final and single-word lines fall back to left alignment.
            if (alignment == CorkboardTextAlignment.Justify &&
                !line.EndsParagraph &&
                line.Words.Length > 1)
            {
                DrawJustifiedLine(canvas, line.Words, bounds, baseline, font);
            }
            else
            {
                var (x, align) = alignment switch
                {
                    CorkboardTextAlignment.Center => (bounds.MidX, SKTextAlign.Center),
                    CorkboardTextAlignment.Right => (bounds.Right, SKTextAlign.Right),
                    _ => (bounds.Left, SKTextAlign.Left)
                };
                canvas.DrawText(line.Text, x, baseline, align, font, _backgroundTextPaint);
            }

            baseline += lineHeight;
        }

        canvas.Restore();
    }

    /// <summary>
    /// Splits the free width evenly between words. With a width of 200 and words measuring 40, 50
    /// and 30, the gap is (200 - 120) / 2 = 40, so the last word ends exactly on the right edge.
    /// </summary>
    private void DrawJustifiedLine(SKCanvas canvas, string[] words, SKRect bounds, float baseline, SKFont font)
    {
        var contentWidth = 0f;
        for (var i = 0; i < words.Length; i++)
        {
            contentWidth += font.MeasureText(words[i]);
        }

        var gap = (bounds.Width - contentWidth) / (words.Length - 1);
        var x = bounds.Left;
        for (var i = 0; i < words.Length; i++)
        {
            canvas.DrawText(words[i], x, baseline, SKTextAlign.Left, font, _backgroundTextPaint);
            x += font.MeasureText(words[i]) + gap;
        }
    }

    /// <summary>
    /// Newlines become spaces so a title always draws as one line; results are memoised by the
    /// original string.
    /// </summary>
    private string SanitizedTitle(string text)
    {
        if (_sanitizedTitles.TryGetValue(text, out var cached))
        {
            return cached;
        }

        // At the cap the whole cache is dropped rather than evicting single entries, and the
        // current title is then stored into the empty table.
        if (_sanitizedTitles.Count >= BackgroundTextCacheCap)
        {
            _sanitizedTitles.Clear();
        }

        return _sanitizedTitles[text] = text.Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Quantising keeps tiny zoom changes on one cached entry. For example, widths 99 and 101 both
    /// round to bucket 25, and a font size of 13.3 rounds to bucket 27, so they share wrapped
    /// lines.
    /// </summary>
    private List<BackgroundTextLine> WrapBackgroundTextCached(string text, SKFont font, float width)
    {
        var key = (
            text,
            (int)MathF.Round(font.Size * 2), // half-point font size buckets
            (int)MathF.Round(width / 4)); // four-pixel width buckets
        if (_wrappedBackgroundLines.TryGetValue(key, out var cached))
        {
            return cached;
        }

        if (_wrappedBackgroundLines.Count >= BackgroundTextCacheCap)
        {
            _wrappedBackgroundLines.Clear();
        }

        return _wrappedBackgroundLines[key] = WrapBackgroundText(text, font, width);
    }

    /// <summary>
    /// Each newline starts a paragraph and runs of spaces collapse, since empty entries are
    /// removed. An empty paragraph still yields one empty line flagged as ending a paragraph, which
    /// keeps blank lines in the layout.
    /// </summary>
    private static List<BackgroundTextLine> WrapBackgroundText(string text, SKFont font, float width)
    {
        var lines = new List<BackgroundTextLine>();
        foreach (var paragraph in text.Replace("\r", string.Empty).Split('\n'))
        {
            var words = paragraph.Split(
                ' ',
                StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                lines.Add(new BackgroundTextLine(
                    string.Empty,
                    Array.Empty<string>(),
                    true));
                continue;
            }

            var current = new List<string>();
            foreach (var word in words)
            {
                // A word wider than the box closes the current line, then is cut into pieces that
                // each fit. Every piece but the last gets its own line, and the last piece stays
                // open so following words can join it.
                if (font.MeasureText(word) > width)
                {
                    if (current.Count > 0)
                    {
                        lines.Add(new BackgroundTextLine(string.Join(' ', current), current.ToArray(), false));
                        current.Clear();
                    }

                    var remainder = word;
                    while (remainder.Length > 0)
                    {
                        // FittingCharacterCount returns at least one character, so this loop
                        // always shortens the remainder and ends, even when a single glyph is
                        // wider than the box.
                        var fitting = FittingCharacterCount(remainder, font, width);
                        var segment = remainder[..fitting];
                        remainder = remainder[fitting..];
                        if (remainder.Length > 0)
                        {
                            lines.Add(new BackgroundTextLine(segment, new[] { segment }, false));
                        }
                        else
                        {
                            current.Add(segment);
                        }
                    }
                    continue;
                }

                // Measures the line as it would look with this word added; when that overflows,
                // the current line is emitted and the word starts a new one.
                var candidate = current.Count == 0
                    ? word
                    : string.Join(' ', current) + " " + word;
                if (current.Count > 0 && font.MeasureText(candidate) > width)
                {
                    lines.Add(new BackgroundTextLine(
                        string.Join(' ', current),
                        current.ToArray(),
                        false));
                    current.Clear();
                }

                current.Add(word);
            }

            // Whatever is left becomes the paragraph's last line, marked so justification leaves
            // it ragged.
            lines.Add(new BackgroundTextLine(string.Join(' ', current), current.ToArray(), true));
        }

        return lines;
    }

    /// <summary>
    /// Grows the prefix one character at a time while it still fits, starting at one. A first
    /// character wider than the width is still returned alone.
    /// </summary>
    private static int FittingCharacterCount(string text, SKFont font, float width)
    {
        var count = 1;
        while (count < text.Length && font.MeasureText(text[..(count + 1)]) <= width)
        {
            count++;
        }

        return count;
    }
    private void DrawConnections(SKCanvas canvas)
    {
        if (_connections.Count == 0)
        {
            return;
        }

        // The stroke width follows the zoom: at scale 0.5 a connector is 3.5 pixels thick.
        var thicknessPx = (float)(7 * Camera.Scale);

        for (var i = 0; i < _connections.Count; i++)
        {
            var connection = _connections[i];
            var fromId = connection.FromId.Value;
            var toId = connection.ToId.Value;
            // Links whose endpoint is missing from the current items are skipped rather than drawn
            // to nowhere.
            if (!_items.TryGetValue(fromId, out var fromItem) ||
                !_items.TryGetValue(toId, out var toItem))
            {
                continue;
            }

            var fromBounds = LiveRect(fromId, fromItem);
            var toBounds = LiveRect(toId, toItem);
            var (from, to) = ConnectionAnchorMath.ConnectionAnchors(fromBounds, toBounds);
            // Culls on the box spanned by the two anchors, not the curve's bounds, so a bulging
            // curve whose anchors are both off-screen is not drawn.
            if (!SegmentVisible(from, to))
            {
                continue;
            }

            // The cache only applies while both live rectangles equal the ones the visual was
            // built from. During a drag or group drag they differ, and the connector is rebuilt in
            // screen space for that frame.
            if (_connectorVisuals.TryGetValue(connection.Id.Value, out var cached) &&
                cached.FromBounds == fromBounds && cached.ToBounds == toBounds)
            {
                DrawCachedConnector(canvas, cached, thicknessPx);
                continue;
            }

            BuildConnectorPath(fromBounds, toBounds, from, to);
            var (gradientStart, gradientEnd) = GradientEndpoints(_connPath.Bounds, from.X <= to.X);
            _gradientColors[0] = Sk(connection.FromColor);
            _gradientColors[1] = Sk(connection.ToColor);
            // The shader made here lives for this loop iteration only; the paint's Shader is reset
            // to null before the using ends so the paint never holds a disposed shader.
            using var shader = SKShader.CreateLinearGradient(
                gradientStart,
                gradientEnd,
                _gradientColors,
                null,
                SKShaderTileMode.Clamp);
            _connPaint.Shader = shader;
            _connPaint.StrokeWidth = thicknessPx;
            canvas.DrawPath(_connPath, _connPaint);
            _connPaint.Shader = null;
        }
    }

    // Draws a cached connector visual under the live camera: a save/restore
    // camera transform with stroke compensation, so the gradient stays glued to
    // the anchors under every zoom and pan with no per-frame allocation.
    private void DrawCachedConnector(SKCanvas canvas, ConnectorVisual visual, float thicknessPx)
    {
        // A zero or negative scale would make the stroke division below meaningless, so nothing is
        // drawn.
        var scale = Camera.Scale;
        if (scale <= 0)
        {
            return;
        }

        var path = visual.Path;
        var shader = visual.Gradient;
        if (path is null || shader is null)
        {
            return;
        }

        var save = canvas.Save();
        // Translate, then scale maps a world point p to p × scale + offset, the same mapping
        // RectVisible uses.
        canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
        canvas.Scale((float)scale);
        _connPaint.Shader = shader;
        // Dividing by the scale cancels the canvas scale, so the on-screen width matches the live
        // path. For example, 3.5 pixels at scale 0.5 becomes 7 world units, which draws back at
        // 3.5 pixels.
        _connPaint.StrokeWidth = thicknessPx / (float)scale;
        canvas.DrawPath(path, _connPaint);
        _connPaint.Shader = null;
        canvas.RestoreToCount(save);
    }

    // Endpoints sit at the path bounds' vertical center, swapped for
    // right-to-left links.
    private static (SKPoint Start, SKPoint End) GradientEndpoints(SKRect pathBounds, bool leftToRight)
    {
        // Both endpoints share the vertical centre, so the colour changes only along the
        // horizontal axis.
        var midY = (pathBounds.Top + pathBounds.Bottom) / 2;
        var min = new SKPoint(pathBounds.Left, midY);
        var max = new SKPoint(pathBounds.Right, midY);
        return leftToRight ? (min, max) : (max, min);
    }

    /// <summary>
    /// Every old visual is disposed before the table is refilled, so native paths and shaders from
    /// the previous batch are released.
    /// </summary>
    private void RebuildConnectorVisuals()
    {
        ClearConnectorVisuals();
        for (var i = 0; i < _connections.Count; i++)
        {
            var link = _connections[i];
            // A link is cached only when both endpoints exist; the rest are handled, or skipped,
            // in DrawConnections on each frame.
            if (!_items.TryGetValue(link.FromId.Value, out var fromItem) ||
                !_items.TryGetValue(link.ToId.Value, out var toItem))
            {
                continue;
            }

            var visual = BuildConnectorVisual(link, fromItem.Rect, toItem.Rect);
            if (visual is not null)
            {
                _connectorVisuals[link.Id.Value] = visual;
            }
        }
    }

    private void ClearConnectorVisuals()
    {
        foreach (var visual in _connectorVisuals.Values)
        {
            visual.Dispose();
        }

        _connectorVisuals.Clear();
    }

    // Built once per (link, from-bounds, to-bounds): the world-space path and the
    // world-space axis gradient. Draw reuses them, so panning, zooming, and
    // steady animation allocate nothing here.
    private ConnectorVisual? BuildConnectorVisual(ConnectionLink connection, Rect fromBounds, Rect toBounds)
    {
        // Zero-width bounds get no cached visual, so DrawConnections builds such a connector live
        // each frame.
        if (fromBounds.Width <= 0 || toBounds.Width <= 0)
        {
            return null;
        }

        var (from, to) = ConnectionAnchorMath.ConnectionAnchors(fromBounds, toBounds);
        var fromCenter = ConnectionAnchorMath.Center(fromBounds);
        var toCenter = ConnectionAnchorMath.Center(toBounds);
        var (control1, control2) = ConnectionAnchorMath.BezierControls(
            fromBounds,
            toBounds,
            fromCenter,
            toCenter,
            from,
            to);

        // The path is built in world coordinates, unlike _connPath, because DrawCachedConnector
        // applies the camera transform on the canvas.
        var path = new SKPath();
        path.MoveTo(WorldPoint(from));
        path.CubicTo(WorldPoint(control1), WorldPoint(control2), WorldPoint(to));

        // World-space gradient along the path with explicit endpoints; the
        // camera transform applied at draw time keeps it locked under zoom and pan.
        var (gradientStart, gradientEnd) = GradientEndpoints(path.Bounds, from.X <= to.X);
        _gradientColors[0] = Sk(connection.FromColor);
        _gradientColors[1] = Sk(connection.ToColor);
        var gradient = SKShader.CreateLinearGradient(
            gradientStart,
            gradientEnd,
            _gradientColors,
            null,
            SKShaderTileMode.Clamp);
        return new ConnectorVisual
        {
            Path = path, Gradient = gradient, FromBounds = fromBounds, ToBounds = toBounds
        };
    }

    private static SKPoint WorldPoint(Point point) => new((float)point.X, (float)point.Y);

    private void DrawSnippet(SKCanvas canvas, Guid id, Item item, long nowTicks, bool hasEffects)
    {
        // Uses the live rectangle, so group-dragged cards are culled and drawn at their moved
        // position.
        var world = LiveRect(id, item);
        if (!RectVisible(world))
        {
            return;
        }

        var screen = Camera.ScreenRect(world);
        // Cards smaller than one screen pixel on both sides are skipped entirely.
        if (Math.Max(screen.Width, screen.Height) < 1)
        {
            return;
        }

        // Effects are drawn below and above the cached body in live
        // coordinates, so the cached pictures stay reusable across frames.
        if (hasEffects)
        {
            _effects.DrawBelow(
                canvas, id, screen, nowTicks);
        }

        DrawSnippetBody(canvas, item, screen);

        if (hasEffects)
        {
            _effects.DrawAbove(
                canvas, id, screen, nowTicks);
        }
    }

    // The cached picture draws scaled into the screen box, cross-fading to the
    // flat body as the zoom drops; too small an image draws the flat body only.
    private void DrawSnippetBody(SKCanvas canvas, Item item, SKRect screen)
    {
        // The fade input grows linearly with zoom, for example 7 at scale 0.5. Images always draw
        // at full opacity and drop to the flat body only below 8 pixels on their longer side.
        var thumbAlpha = (float)(14 * Camera.Scale);
        var cacheAlpha = item.IsImage
            ? 1f
            : LodMath.FadeOpacity(thumbAlpha, 2f, 4f);
        var reducedDetail = item.IsImage
            ? Math.Max(screen.Width, screen.Height) < 8
            : cacheAlpha <= 0;

        if (item.Picture is null || reducedDetail)
        {
            DrawFlatBody(canvas, item, screen);
        }
        else
        {
            // Scale the cached picture from its native box to the screen box.
            var nativeWidth = Math.Max(1, item.Native.Width);
            var nativeHeight = Math.Max(1, item.Native.Height);
            var sx = screen.Width / nativeWidth;
            var sy = screen.Height / nativeHeight;

            // Maps the picture's native box onto the screen box: scale by sx and sy, then offset
            // to the screen rectangle's top-left corner.
            var matrix = SKMatrix.CreateScaleTranslation(sx, sy, screen.Left, screen.Top);
            if (!item.IsImage && cacheAlpha < 1)
            {
                // Below full opacity the flat body cross-fades under the cache.
                DrawFlatBody(canvas, item, screen);
                // The white paint carries only the alpha, so the picture's own colours are kept
                // while its opacity fades.
                _picturePaint.Color = new SKColor(255, 255, 255, (byte)(cacheAlpha * 255));
                canvas.DrawPicture(item.Picture, in matrix, _picturePaint);
            }
            else
            {
                canvas.DrawPicture(item.Picture, in matrix);
            }
        }

        // Card border at readable zoom only.
        if (Camera.Scale >= 0.15)
        {
            var radius = 8 * (float)Camera.Scale;
            _borderPaint.Color = item.Border;
            canvas.DrawRoundRect(screen, radius, radius, _borderPaint);
        }
    }

    private void DrawFlatBody(SKCanvas canvas, Item item, SKRect screen)
    {
        // Same radius rule as the border, so flat and detailed cards share one outline shape.
        var radius = 8 * (float)Camera.Scale;
        _picturePaint.Color = item.Body;
        canvas.DrawRoundRect(screen, radius, radius, _picturePaint);
    }

    // Promoted targets render above every snippet so an expanded card covers
    // the cards it grew over.
    private void DrawPromotedEffects(SKCanvas canvas, long nowTicks)
    {
        // The effect stack fills the reused buffer; an empty result ends the pass without further
        // work.
        _effects.GetPromoted(_promotedBuffer);
        if (_promotedBuffer.Count == 0)
        {
            return;
        }

        for (var i = 0; i < _promotedBuffer.Count; i++)
        {
            var id = _promotedBuffer[i];
            if (!_items.TryGetValue(id, out var item) || _excluded.Contains(id))
            {
                continue;
            }

            // The effect stack may enlarge or move the live rectangle. No visibility cull is
            // applied here, so promoted cards draw even at the viewport edge.
            var world = _effects.AdjustRect(id, LiveRect(id, item));
            var screen = Camera.ScreenRect(world);
            _effects.DrawBelow(canvas, id, screen, nowTicks);
            DrawSnippetBody(canvas, item, screen);
            _effects.DrawAbove(canvas, id, screen, nowTicks);
        }
    }

    /// <summary>
    /// Rebuilds the shared scratch path in screen coordinates, with the same anchor and control
    /// math as the cached world path, so live and cached connectors share one curve shape.
    /// </summary>
    private void BuildConnectorPath(Rect fromBounds, Rect toBounds, Point from, Point to)
    {
        var fromCenter = ConnectionAnchorMath.Center(fromBounds);
        var toCenter = ConnectionAnchorMath.Center(toBounds);
        var (control1, control2) = ConnectionAnchorMath.BezierControls(
            fromBounds,
            toBounds,
            fromCenter,
            toCenter,
            from,
            to);

        _connPath.Reset();
        _connPath.MoveTo(Camera.ScreenPoint(new PointD(from.X, from.Y)));
        _connPath.CubicTo(
            Camera.ScreenPoint(new PointD(control1.X, control1.Y)),
            Camera.ScreenPoint(new PointD(control2.X, control2.Y)),
            Camera.ScreenPoint(new PointD(to.X, to.Y)));
    }

    /// <summary>
    /// With no known viewport size everything counts as visible. Otherwise the rectangle is mapped
    /// to screen space and tested for overlap, with touching edges counting as visible.
    /// </summary>
    private bool RectVisible(Rect r)
    {
        var viewWidth = _prelude.Width;
        var viewHeight = _prelude.Height;
        if (viewWidth <= 0 || viewHeight <= 0)
        {
            return true;
        }

        var left = r.Left * Camera.Scale + Camera.OffsetX;
        var top = r.Top * Camera.Scale + Camera.OffsetY;
        var right = left + r.Width * Camera.Scale;
        var bottom = top + r.Height * Camera.Scale;
        return right >= 0 && left <= viewWidth && bottom >= 0 && top <= viewHeight;
    }

    /// <summary>
    /// Tests the screen box spanned by the two points with the same overlap rule as RectVisible.
    /// </summary>
    private bool SegmentVisible(Point a, Point b)
    {
        var viewWidth = _prelude.Width;
        var viewHeight = _prelude.Height;
        if (viewWidth <= 0 || viewHeight <= 0)
        {
            return true;
        }

        var left = Math.Min(a.X, b.X) * Camera.Scale + Camera.OffsetX;
        var right = Math.Max(a.X, b.X) * Camera.Scale + Camera.OffsetX;
        var top = Math.Min(a.Y, b.Y) * Camera.Scale + Camera.OffsetY;
        var bottom = Math.Max(a.Y, b.Y) * Camera.Scale + Camera.OffsetY;
        return right >= 0 && left <= viewWidth && bottom >= 0 && top <= viewHeight;
    }

    /// <summary>
    /// Only members of the current group drag are offset. For example, stored bounds at (100, 40)
    /// with a delta of (25, 5) are drawn at (125, 45) with unchanged size.
    /// </summary>
    private Rect LiveRect(Guid id, Item item)
    {
        if (!_groupDragIds.Contains(id))
        {
            return item.Rect;
        }

        return new Rect((item.Rect.Left + _groupDragDeltaX, item.Rect.Top + _groupDragDeltaY),
            item.Rect.Width, item.Rect.Height);
    }

    /// <summary>
    /// Covers both kinds of drag, so single-dragged and group-dragged cards take the second render
    /// pass.
    /// </summary>
    private bool IsDragPinned(Guid id, Item item) =>
        item.Pinned || _groupDragIds.Contains(id);

    private Rect LiveBackgroundRect(BackgroundElementPlacement element)
    {
        if (!_groupDragBackgroundIds.Contains(element.Id))
        {
            return element.Bounds;
        }

        return new Rect(
            (element.Bounds.Left + _groupDragDeltaX,
            element.Bounds.Top + _groupDragDeltaY),
            element.Bounds.Width,
            element.Bounds.Height);
    }

    /// <summary>
    /// Empties both sets and zeroes the delta, returning every item to its stored bounds.
    /// </summary>
    private void ClearGroupDrag()
    {
        _groupDragIds.Clear();
        _groupDragBackgroundIds.Clear();
        _groupDragDeltaX = 0;
        _groupDragDeltaY = 0;
    }

    private static SKColor Sk(Color c) => new(c.R, c.G, c.B, c.A);

    /// <summary>
    /// Pictures are disposed only here; items are cleared afterwards so no disposed picture stays
    /// reachable through _items.
    /// </summary>
    public void Dispose()
    {
        foreach (var item in _items.Values)
        {
            item.Picture?.Dispose();
        }

        _items.Clear();
        ClearConnectorVisuals();
        _effects.Dispose();
        _borderPaint.Dispose();
        _backgroundFillPaint.Dispose();
        _backgroundStrokePaint.Dispose();
        _backgroundTextPaint.Dispose();
        _backgroundFont.Dispose();
        _backgroundBoldFont.Dispose();
        _backgroundItalicFont.Dispose();
        _backgroundBoldItalicFont.Dispose();
        _connPaint.Dispose();
        _connPath.Dispose();
        _picturePaint.Dispose();
    }

    // The connector's world-space cache: a single path plus its world-space
    // gradient, built with each batch and reused while both bounds match.
    // Drawing applies the camera transform and a per-frame stroke width.
    private sealed class ConnectorVisual : IDisposable
    {
        public SKPath? Path;
        public SKShader? Gradient;
        public Rect FromBounds;
        public Rect ToBounds;

        /// <summary>
        /// Fields are nulled after disposal, so a second Dispose is harmless and
        /// DrawCachedConnector sees null and skips drawing.
        /// </summary>
        public void Dispose()
        {
            Path?.Dispose();
            Gradient?.Dispose();
            Path = null;
            Gradient = null;
        }
    }

    /// <summary>
    /// Rect is the live world position, changed by drags. Native is the box the current picture was
    /// rendered at; both reset to the batch bounds on each batch.
    /// </summary>
    private sealed class Item
    {
        public Rect Rect;
        public Rect Native;
        public SKPicture? Picture;
        public int Version;
        public SKColor Border;
        public SKColor Body;
        public bool IsImage;
        public bool Pinned;
    }

    /// <summary>
    /// Words lets DrawJustifiedLine measure words one by one; EndsParagraph keeps a paragraph's
    /// final line from being stretched.
    /// </summary>
    private readonly record struct BackgroundTextLine(string Text, string[] Words, bool EndsParagraph);
}
