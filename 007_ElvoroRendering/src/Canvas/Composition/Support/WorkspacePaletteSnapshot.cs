/*
 * Immutable record bundling workspace colors, border widths and a font family, and choosing a
 * readable label color for a given base color.
 */
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Support;

public sealed record WorkspacePaletteSnapshot(
    RgbaColor SceneFill,
    RgbaColor SceneBorder,
    double SceneBorderWidth,
    RgbaColor SceneLabel,
    RgbaColor FocusFill,
    RgbaColor FocusLabel,
    RgbaColor LabelLight,
    RgbaColor LabelDark,
    RgbaColor FocusBorder,
    double FocusBorderWidth,
    RgbaColor HoverAccent,
    RgbaColor EmptySlotFill,
    RgbaColor EmptySlotOutline,
    double EmptySlotOutlineWidth,
    RgbaColor SpaceGuide,
    RgbaColor TimestampHeaderFill,
    RgbaColor TimestampHeaderBorder,
    RgbaColor TimestampLabel,
    RgbaColor CanvasBackground,
    string FontFamily)
{
    /// <summary>
    /// Divides each channel by 255 (so 255 gives 1.0 and 51 gives 0.2), gets relative luminance
    /// from those values, then returns LabelDark when the contrast engine prefers dark text,
    /// otherwise LabelLight.
    /// </summary>
    public RgbaColor LabelFor(RgbaColor baseColor) =>
        ColorContrastEngine.PrefersDarkText(ColorContrastEngine.RelativeLuminance(baseColor.R / 255d, baseColor.G / 255d, baseColor.B / 255d))
            ? LabelDark
            : LabelLight;
}
