/*
 * Holds immutable color settings for drawing a map: marker, label, label-box and placeholder
 * colors, a visual style, and a separate set of subject plate colors. Shared Default instances
 * give starting values, and callers can derive variants with record `with` expressions.
 */
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Support;

public sealed record MapPaletteSnapshot(
    RgbaColor DefaultMarker,
    RgbaColor Label,
    RgbaColor LabelBox,
    RgbaColor Placeholder,
    MapVisualStyle VisualStyle)
{
    /// <summary>
    /// Built through the four-argument constructor, so VisualStyle is Canonical and Subjects is
    /// MapSubjectPaletteSnapshot.Default.
    /// </summary>
    public static MapPaletteSnapshot Default { get; } = new(
        defaultMarker: RgbaColor.FromRgb(192, 57, 43),
        label: RgbaColors.White,
        labelBox: RgbaColor.FromArgb(200, 43, 43, 54),
        placeholder: RgbaColor.FromRgb(43, 43, 54));

    public MapPaletteSnapshot(
        RgbaColor defaultMarker,
        RgbaColor label,
        RgbaColor labelBox,
        RgbaColor placeholder)
        : this(defaultMarker, label, labelBox, placeholder, MapVisualStyle.Canonical)
    {
    }

    /// <summary>
    /// Not a positional parameter, so constructors and deconstruction skip it; set it with an
    /// initializer. Record equality still compares it.
    /// </summary>
    public MapSubjectPaletteSnapshot Subjects { get; init; } = MapSubjectPaletteSnapshot.Default;
}

public sealed record MapSubjectPaletteSnapshot(
    RgbaColor PlateFill,
    RgbaColor PlateEdge,
    RgbaColor Label)
{
    public static MapSubjectPaletteSnapshot Default { get; } = new(
        PlateFill: RgbaColor.FromArgb(170, 43, 43, 54),
        PlateEdge: RgbaColor.FromArgb(90, 255, 255, 255),
        Label: RgbaColors.LightGray);
}
