/*
 * Checks that the embedded Phosphor icon fonts render. One theory draws the "acorn" glyph at size
 * 40 in each of the six weights onto a 48 by 48 transparent bitmap and expects some ink. One fact
 * asks for a tinted 32-pixel image of "folder" and checks its colour and shape. It also checks
 * that an unknown icon name makes the call return false.
 */
using Elvoro.Rendering.Media.Phosphor;
using SkiaSharp;
using Xunit;

namespace Elvoro.Tests.Rendering;

public class PhosphorGlyphTests
{
    [Theory]
    [InlineData(PhosphorWeight.Regular)]
    [InlineData(PhosphorWeight.Thin)]
    [InlineData(PhosphorWeight.Light)]
    [InlineData(PhosphorWeight.Bold)]
    [InlineData(PhosphorWeight.Fill)]
    [InlineData(PhosphorWeight.Duotone)]
    public void Glyph_from_the_embedded_font_inks_a_bitmap(PhosphorWeight weight)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(48, 48, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        using var font = new SKFont(PhosphorGlyphs.SkiaTypeface(weight), 40);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        // Glyph returns a nullable string, hence the null-forgiving operator; the text is drawn
        // with its baseline at y 42.
        canvas.DrawText(PhosphorGlyphs.Glyph("acorn")!, 4, 42, font, paint);
        canvas.Flush();

        Assert.Contains(bitmap.Pixels, pixel => pixel.Alpha > 0);
    }

    [Fact]
    public void Tinted_image_keeps_the_glyph_shape_in_the_tint_colour()
    {
        // The expected SKColor(0, 128, 255) below equals this tint, so the constructor's first
        // argument is alpha.
        var tint = new Elvoro.VisualCore.Color.RgbaColor(255, 0, 128, 255);

        Assert.True(PhosphorGlyphs.TryTintedSkiaImage("folder", PhosphorWeight.Bold, tint, out var image, 32));
        using var bitmap = SKBitmap.FromImage(image);

        // Only fully opaque pixels must match the tint exactly, because antialiased edge pixels
        // are partly transparent. A fully transparent pixel must also exist, which shows the image
        // is a shape and not a filled block.
        var inked = bitmap.Pixels.Where(pixel => pixel.Alpha == 255).ToList();
        Assert.NotEmpty(inked);
        Assert.All(inked, pixel => Assert.Equal(new SKColor(0, 128, 255), pixel));
        Assert.Contains(bitmap.Pixels, pixel => pixel.Alpha == 0);
        Assert.False(PhosphorGlyphs.TryTintedSkiaImage("no-such-icon", PhosphorWeight.Bold, tint, out _));
    }
}
