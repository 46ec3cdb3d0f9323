using System;
using System.Collections.Generic;
using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Composition;

/// <summary>The render inputs for one snippet's cached picture.</summary>
/// <param name="Width">Snippet width in snippet units.</param>
/// <param name="Height">Snippet height in snippet units.</param>
/// <param name="FillR">Resolved fill red channel, 0..1.</param>
/// <param name="FillG">Resolved fill green channel, 0..1.</param>
/// <param name="FillB">Resolved fill blue channel, 0..1.</param>
/// <param name="FillA">Resolved fill alpha channel, 0..1.</param>
/// <param name="Text">Storyline caption text.</param>
/// <param name="FontFamily">Caption font family name.</param>
/// <param name="TextR">Resolved caption red channel, 0..1.</param>
/// <param name="TextG">Resolved caption green channel, 0..1.</param>
/// <param name="TextB">Resolved caption blue channel, 0..1.</param>
/// <param name="Image">Decoded snippet image, or null for a caption snippet.</param>
/// <param name="ImageKey">Content hash of the snippet's image bytes, or 0 for a caption snippet.</param>
/// <remarks>
/// Carries resolved values rather than brush references or a model snippet, so equality is by value.
/// Record equality compares the <see cref="SKImage"/> member by reference, so <see cref="ImageKey"/>
/// stands in for the image in <see cref="ContentHash"/>.
/// </remarks>
public readonly record struct SnippetContentSpec(
    float Width, float Height,
    float FillR, float FillG, float FillB, float FillA,
    string Text, string FontFamily,
    float TextR = 1f, float TextG = 1f, float TextB = 1f,
    SKImage? Image = null, long ImageKey = 0)
{
    /// <summary>Builds a caption-snippet spec from Avalonia model colors.</summary>
    public static SnippetContentSpec From(float width, float height, Avalonia.Media.Color fill,
        string text, Avalonia.Media.Color textColor, string fontFamily)
        => new(width, height, fill.R / 255f, fill.G / 255f, fill.B / 255f, fill.A / 255f,
            text, fontFamily, textColor.R / 255f, textColor.G / 255f, textColor.B / 255f);

    /// <summary>Builds an image-snippet spec with a rounded-corner fill mask.</summary>
    public static SnippetContentSpec FromImage(float width, float height, Avalonia.Media.Color fill,
        SKImage image, long imageKey)
        => new(width, height, fill.R / 255f, fill.G / 255f, fill.B / 255f, fill.A / 255f,
            null!, string.Empty, 1f, 1f, 1f, image, imageKey);

    /// <summary>A hash of every input that affects the pixels.</summary>
    public long ContentHash()
    {
        // Both Text and FontFamily are hashed even for image snippets, where they are null and
        // empty, so caption and image specs of equal size and fill still differ through ImageKey.
        var hash = new HashCode();
        hash.Add(Width);
        hash.Add(Height);
        hash.Add(FillR);
        hash.Add(FillG);
        hash.Add(FillB);
        hash.Add(FillA);
        hash.Add(Text);
        hash.Add(FontFamily);
        hash.Add(TextR);
        hash.Add(TextG);
        hash.Add(TextB);
        // ImageKey replaces the SKImage reference here, so two decodes of the same bytes share one
        // hash while different images of equal size do not collide.
        hash.Add(ImageKey);
        return hash.ToHashCode();
    }
}

/// <summary>Draws snippet pictures once for caching and reuse across frames.</summary>
/// <remarks>
/// Recorded in local (0..w, 0..h) coordinates with the snippet's rounded-corner radius baked in.
/// Caption text uses a fixed size rather than one relative to the snippet.
/// </remarks>
public static class SnippetPictureRecorder
{
    private const float Radius = 8f;

    private static readonly SkiaFontCache Fonts = new(cap: 128);

    /// <summary>Records the snippet's rounded-rect fill plus its image or caption into a picture.</summary>
    public static SKPicture Record(SnippetContentSpec spec)
    {
        // A zero or negative snippet size is raised to one unit so the recording bounds and the
        // rounded rect are never empty.
        float width = Math.Max(1f, spec.Width);
        float height = Math.Max(1f, spec.Height);

        using var recorder = new SKPictureRecorder();
        var canvas = recorder.BeginRecording(new SKRect(0, 0, width, height));

        // The fill is drawn first so that an image with transparent areas, or a caption, sits over
        // the card colour.
        using var fill = new SKPaint { IsAntialias = true, Color = Rgba(spec.FillR, spec.FillG, spec.FillB, spec.FillA) };
        canvas.DrawRoundRect(new SKRect(0, 0, width, height), Radius, Radius, fill);

        if (spec.Image is not null)
        {
            DrawImage(canvas, spec.Image, width, height, Radius);
        }
        else
        {
            DrawText(canvas, spec, width, height);
        }

        return recorder.EndRecording();
    }

    private static void DrawImage(SKCanvas canvas, SKImage image, float width, float height, float radius)
    {
        using var clip = new SKRoundRect(new SKRect(0, 0, width, height), radius, radius);
        using var paint = new SKPaint { IsAntialias = true };
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);

        // Save and Restore keep the rounded clip from leaking into anything recorded after the
        // image.
        canvas.Save();
        canvas.ClipRoundRect(clip, SKClipOperation.Intersect, antialias: true);
        // The image is stretched to the full snippet rect, so its aspect ratio is not preserved.
        canvas.DrawImage(image, new SKRect(0, 0, width, height), sampling, paint);
        canvas.Restore();
    }

    // Draws the caption at a fixed size with greedy word wrap, clipped to the snippet's inset.
    private static void DrawText(SKCanvas canvas, SnippetContentSpec spec, float width, float height)
    {
        if (string.IsNullOrEmpty(spec.Text))
        {
            return;
        }

        // An 8-unit inset on each side leaves 16 units of width and height; a 20 by 30 snippet
        // gets a 4 by 14 text box.
        float leftInset = 8f, topInset = 8f;
        float textWidth = width - 16f;
        float textHeight = height - 16f;
        // Snippets no larger than 16 units in either direction draw no caption at all.
        if (textWidth <= 0f || textHeight <= 0f)
        {
            return;
        }

        // Captions are cut to their first 60 characters before wrapping, so long text never costs
        // more than that to lay out.
        string text = spec.Text.Length > 60 ? spec.Text[..60] : spec.Text;
        SKFont font = GetFont(spec.FontFamily, 14);

        using var paint = new SKPaint { IsAntialias = true, Color = Rgba(spec.TextR, spec.TextG, spec.TextB, 1f) };

        canvas.Save();
        canvas.ClipRect(new SKRect(leftInset, topInset, leftInset + textWidth, topInset + textHeight));

        SKFontMetrics metrics = font.Metrics;
        // Line pitch is the full glyph extent plus leading; Ascent is negative in Skia, so
        // subtracting it adds height.
        float lineHeight = metrics.Descent - metrics.Ascent + metrics.Leading;
        // The first baseline sits one ascent below the top inset so the first line's tops touch
        // the inset edge.
        float y = topInset - metrics.Ascent;

        foreach (string line in WrapLines(text, font, textWidth))
        {
            // A line is dropped once its descenders would pass the bottom inset, so the last shown
            // line is never cut off partway.
            if (y + metrics.Descent > topInset + textHeight)
            {
                break;
            }
            // Characters missing from the main font are drawn with fallback typefaces, resolved
            // through the same cache at the same size.
            Elvoro.Rendering.Canvas.Composition.Support.FallbackTextDrawer.DrawText(
                canvas, line, leftInset, y, font, paint,
                fallbackTypeface => GetFont(fallbackTypeface.FamilyName, 14));
            y += lineHeight;
        }

        canvas.Restore();
    }

    // Greedy word wrap.
    private static IEnumerable<string> WrapLines(string text, SKFont font, float maxWidth)
    {
        string[] words = text.Split(' ');
        string line = string.Empty;

        foreach (string word in words)
        {
            string candidate = line.Length == 0 ? word : line + " " + word;
            // A word is never split: a single word wider than the box goes on its own line and is
            // cut off by the clip.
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

        if (line.Length > 0)
        {
            yield return line;
        }
    }

    private static SKFont GetFont(string family, float size)
    {
        // Themes store families as a comma-separated first-family-wins list.
        string firstFamily = family.Split(',')[0].Trim();
        // The size is truncated to one decimal place so near-equal sizes share one cache entry; 14
        // stays 14.
        return Fonts.GetFont(firstFamily, (int)(size * 10f) / 10f, false);
    }

    /// <summary>
    /// Channels are truncated, not rounded, so 0.999 maps to 254; values outside 0..1 wrap when
    /// cast to byte.
    /// </summary>
    private static SKColor Rgba(float r, float g, float b, float a) => new(
        (byte)(r * 255f),
        (byte)(g * 255f),
        (byte)(b * 255f),
        (byte)(a * 255f));
}
