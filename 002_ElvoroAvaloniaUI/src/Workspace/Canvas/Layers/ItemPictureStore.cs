using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Workspace.Core;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

/// <summary>
/// The recorded pictures of each workspace item (scene card or focus header): a body picture and
/// separate text pictures, recorded at the item's native content size and re-recorded only when
/// its content or the font family changes. A layout batch syncs every item inside
/// <see cref="BeginBatch"/>; items the batch did not sync are dropped when it ends.
/// </summary>
internal sealed class ItemPictureStore : ReconcilingStore<Guid, ItemPictureStore.Entry>
{
    private const float SummaryFontSize = 12f;
    private const float MetadataFontSize = 11f;

    private static readonly SkiaFontCache Fonts = new(cap: 128);

    /// <summary>The placement to send for an item, and whether its pictures were recorded anew.</summary>
    public readonly record struct SyncResult(ItemPlacement Placement, bool Rerecorded);

    /// <summary>One item's recorded pictures, the content hash they were made from and their version.</summary>
    public sealed record Entry(long Hash, int Version, SKPicture Body, SKPicture? Text, SKPicture? SummaryText);

    /// <summary>How many items the current (or last) batch recorded anew.</summary>
    public int RerecordCount { get; private set; }

    /// <summary>Opens a layout batch; disposing it drops the items the batch did not sync.</summary>
    public ReconcilePass BeginBatch()
    {
        RerecordCount = 0;
        return BeginReconcile();
    }

    /// <summary>Drops every recording, so the next batch records every item again (palette or font change).</summary>
    public void Invalidate() => Reset();

    /// <summary>The placement for <paramref name="visual"/>, recording its pictures when they changed.</summary>
    public SyncResult Sync(WorkspaceItemVisual visual, string fontFamily)
    {
        var hash = HashCode.Combine(visual.Content.ContentHash(), fontFamily);
        var (entry, version, stamped) = Upsert(visual.Id, hash,
            stampedVersion => Record(visual.Content, fontFamily, hash, stampedVersion),
            static stored => stored.Hash,
            static stored => stored.Version);
        if (stamped)
            RerecordCount++;

        var bounds = visual.Geometry.IsDefault ? default : visual.Geometry.Content;
        var placement = new ItemPlacement(
            visual.Id,
            visual.Kind,
            bounds,
            entry.Body,
            version,
            visual.Content.Slices,
            entry.Text,
            entry.SummaryText,
            visual.Geometry,
            visual.Outline);
        return new SyncResult(placement, stamped);
    }

    private static Entry Record(ItemContentSpec spec, string fontFamily, long hash, int version)
    {
        var width = Math.Max(1f, spec.Width);
        var height = Math.Max(1f, spec.Height);
        var body = RecordBody(spec, fontFamily, width, height);
        var text = string.IsNullOrEmpty(spec.Text)
            ? null
            : RecordText(spec.Text, fontFamily, spec.FontSize, spec.PadX, spec.PadY, width, height, spec, out _);
        SKPicture? summary = null;
        if (!string.IsNullOrEmpty(spec.Summary))
        {
            // The summary starts below the title's lines.
            MeasureLines(spec.Text ?? string.Empty, fontFamily, spec.FontSize, width - (2 * spec.PadX), out var titleHeight);
            var top = spec.PadY + titleHeight + 4f;
            summary = RecordText(spec.Summary, fontFamily, SummaryFontSize, spec.PadX, top, width, height, spec, out _);
        }

        return new Entry(hash, version, body, text, summary);
    }

    private static SKPicture RecordBody(ItemContentSpec spec, string fontFamily, float width, float height)
    {
        using var recorder = new SKPictureRecorder();
        var canvas = recorder.BeginRecording(new SKRect(0, 0, width, height));
        var alpha = spec.Recycled ? spec.FillA * 0.5f : spec.FillA;
        using var fill = new SKPaint { IsAntialias = true, Color = Rgba(spec.FillR, spec.FillG, spec.FillB, alpha) };
        var rect = new SKRect(0, 0, width, height);
        if (spec.CornerRadius > 0)
            canvas.DrawRoundRect(rect, spec.CornerRadius, spec.CornerRadius, fill);
        else
            canvas.DrawRect(rect, fill);

        if (spec.Kind == WorkspacePictureRole.Scene && spec.OnScreen == false)
        {
            // An off-screen scene carries a dashed inner frame.
            using var dash = SKPathEffect.CreateDash([4f, 3f], 0f);
            using var frame = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                PathEffect = dash,
                Color = Rgba(spec.LabelR, spec.LabelG, spec.LabelB, spec.LabelA * 0.45f),
            };
            var inset = SKRect.Inflate(rect, -3f, -3f);
            canvas.DrawRoundRect(inset, spec.CornerRadius, spec.CornerRadius, frame);
        }

        if (spec.Kind == WorkspacePictureRole.FocusHeader && spec.ShowFocusTypeIcon)
            DrawFocusTypeIcon(canvas, spec, width, height);

        if (!string.IsNullOrEmpty(spec.Metadata))
        {
            // Metadata (a word count) sits small in the bottom-right corner.
            var font = GetFont(fontFamily, MetadataFontSize);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = Rgba(spec.LabelR, spec.LabelG, spec.LabelB, spec.LabelA * 0.7f),
            };
            var textWidth = font.MeasureText(spec.Metadata);
            var x = Math.Max(spec.PadX, width - spec.PadX - textWidth);
            var baseline = height - Math.Min(spec.PadY, height / 4f) - font.Metrics.Descent;
            FallbackTextDrawer.DrawText(canvas, spec.Metadata, x, baseline, font, paint,
                typeface => GetFont(typeface.FamilyName, MetadataFontSize));
        }

        return recorder.EndRecording();
    }

    /// <summary>A diamond for a choice focus, a circle for a character focus, at the header's right.</summary>
    private static void DrawFocusTypeIcon(SKCanvas canvas, ItemContentSpec spec, float width, float height)
    {
        var band = spec.BandHeight > 0 ? Math.Min(spec.BandHeight, height) : height;
        var size = Math.Min(band * 0.4f, 18f);
        var cx = width - spec.PadX - (size / 2f) - 4f;
        var cy = band / 2f;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            Color = Rgba(spec.LabelR, spec.LabelG, spec.LabelB, spec.LabelA),
        };
        if (spec.IsChoiceFocus)
        {
            using var path = new SKPath();
            path.MoveTo(cx, cy - (size / 2f));
            path.LineTo(cx + (size / 2f), cy);
            path.LineTo(cx, cy + (size / 2f));
            path.LineTo(cx - (size / 2f), cy);
            path.Close();
            canvas.DrawPath(path, paint);
        }
        else
        {
            canvas.DrawCircle(cx, cy, size / 2f, paint);
        }
    }

    /// <summary>Wrapped text from (<paramref name="left"/>, <paramref name="top"/>), clipped to the item.</summary>
    private static SKPicture RecordText(string text, string fontFamily, float fontSize, float left, float top,
        float width, float height, ItemContentSpec spec, out float usedHeight)
    {
        using var recorder = new SKPictureRecorder();
        var canvas = recorder.BeginRecording(new SKRect(0, 0, width, height));
        var font = GetFont(fontFamily, fontSize);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = Rgba(spec.LabelR, spec.LabelG, spec.LabelB, spec.LabelA),
        };
        var maxWidth = Math.Max(1f, width - (2 * left));
        var metrics = font.Metrics;
        var lineHeight = metrics.Descent - metrics.Ascent + metrics.Leading;
        var y = top - metrics.Ascent;
        usedHeight = 0f;
        canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, width, height));
        foreach (var line in WrapLines(text, font, maxWidth))
        {
            if (y + metrics.Descent > height)
                break;
            FallbackTextDrawer.DrawText(canvas, line, left, y, font, paint,
                typeface => GetFont(typeface.FamilyName, fontSize));
            y += lineHeight;
            usedHeight += lineHeight;
        }

        canvas.Restore();
        return recorder.EndRecording();
    }

    private static void MeasureLines(string text, string fontFamily, float fontSize, float maxWidth, out float height)
    {
        var font = GetFont(fontFamily, fontSize);
        var metrics = font.Metrics;
        var lineHeight = metrics.Descent - metrics.Ascent + metrics.Leading;
        height = WrapLines(text, font, Math.Max(1f, maxWidth)).Count() * lineHeight;
    }

    /// <summary>Greedy word wrap on spaces and line breaks; a word wider than the line keeps a line of its own.</summary>
    private static IEnumerable<string> WrapLines(string text, SKFont font, float maxWidth)
    {
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = string.Empty;
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && font.MeasureText(candidate) > maxWidth)
                {
                    yield return line;
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }

            yield return line;
        }
    }

    private static SKFont GetFont(string family, float size)
    {
        // Themes store families as a comma-separated first-family-wins list.
        var firstFamily = string.IsNullOrWhiteSpace(family) ? string.Empty : family.Split(',')[0].Trim();
        return Fonts.GetFont(firstFamily, size, false);
    }

    private static SKColor Rgba(float r, float g, float b, float a) => new(
        (byte)Math.Clamp(r * 255f, 0f, 255f),
        (byte)Math.Clamp(g * 255f, 0f, 255f),
        (byte)Math.Clamp(b * 255f, 0f, 255f),
        (byte)Math.Clamp(a * 255f, 0f, 255f));
}
