/*
 * Renders each ambient effect offscreen into a 160 by 120 transparent bitmap and checks whether
 * any pixel got painted. Render builds an AmbientFrameModel for one layer and configures it only
 * through messages: size, dark mode, full intensity, then the effect. It then draws one frame at a
 * fixed time, and any alpha above zero counts as paint. The theory covers every catalog effect
 * except None. Two facts check that a dark-only effect paints nothing in light mode and that a
 * background-only effect paints nothing on the foreground layer.
 */
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Effects;
using Elvoro.VisualCore.Effects;
using SkiaSharp;
using Xunit;

namespace Elvoro.Tests.Rendering;

public class AmbientEffectTests
{
    /// <summary>
    /// Fixed render time for the single frame, well past the model's start tick of 0, so every run
    /// draws the same frame.
    /// </summary>
    private const long TwoSeconds = 20_000_000;

    /// <summary>
    /// Theory data comes from the catalog, so an effect added to AmbientEffectCatalog.Items is
    /// covered without editing this file; only None is excluded.
    /// </summary>
    public static TheoryData<AmbientEffectType> Effects()
    {
        var data = new TheoryData<AmbientEffectType>();
        foreach (var choice in AmbientEffectCatalog.Items)
            if (choice.Type != AmbientEffectType.None)
                data.Add(choice.Type);
        return data;
    }

    private static SKBitmap Render(AmbientEffectType type, bool isDark, EffectLayer layer)
    {
        using var model = new AmbientFrameModel(layer, nowTicks: 0);
        // The resize matches the bitmap created below, 160 by 120 at scale 1.
        model.Handle(new ResizeMsg(160, 120, 1));
        model.Handle(new AmbientDarkMsg(isDark));
        model.Handle(new AmbientIntensityMsg(1f));
        model.Handle(new AmbientEffectMsg(type));

        // Premultiplied RGBA cleared to transparent, so any pixel with alpha above zero after
        // Render was drawn by the model.
        var bitmap = new SKBitmap(new SKImageInfo(160, 120, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        model.Render(canvas, TwoSeconds);
        canvas.Flush();
        return bitmap;
    }

    [Theory]
    [MemberData(nameof(Effects))]
    public void Every_catalog_effect_paints_its_background_layer(AmbientEffectType type)
    {
        using var bitmap = Render(type, isDark: true, EffectLayer.Background);

        Assert.Contains(bitmap.Pixels, pixel => pixel.Alpha > 0);
    }

    [Fact]
    public void Dark_only_effect_stays_blank_in_light_mode()
    {
        // First confirms that the light-mode catalog does not offer NightSky, then that rendering
        // it anyway in light mode leaves every pixel transparent.
        Assert.DoesNotContain(AmbientEffectCatalog.ItemsFor(isDark: false), c => c.Type == AmbientEffectType.NightSky);
        using var bitmap = Render(AmbientEffectType.NightSky, isDark: false, EffectLayer.Background);

        Assert.DoesNotContain(bitmap.Pixels, pixel => pixel.Alpha > 0);
    }

    [Fact]
    public void Background_only_effect_skips_the_foreground_layer()
    {
        using var bitmap = Render(AmbientEffectType.Fog, isDark: true, EffectLayer.Foreground);

        Assert.DoesNotContain(bitmap.Pixels, pixel => pixel.Alpha > 0);
    }
}
