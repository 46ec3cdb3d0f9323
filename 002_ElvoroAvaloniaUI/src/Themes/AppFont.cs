using Avalonia;
using Avalonia.Media;
using System;

namespace Elvoro.AvaloniaUI.Themes;

/// <summary>
/// Interface font family and the fixed typefaces the canvas draws with.
/// </summary>
public static class AppFont
{
    public const string ApplicationFamilyResourceKey = "ApplicationFontFamily";
    public const string ContentControlFamilyResourceKey = "ContentControlThemeFontFamily";

    public const string BaseFamily = "Inter";
    /// <summary>
    /// Falls back through the listed families when Inter is not installed.
    /// </summary>
    public const string FamilyStack = "Inter, Segoe UI, sans-serif";

    public static readonly Typeface CanvasTypeface =
        new(FamilyStack, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

    public static readonly Typeface CanvasSemiBoldTypeface =
        new(FamilyStack, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);

    /// <summary>
    /// A null, empty or whitespace name falls back to the platform default family; otherwise the
    /// trimmed name is used.
    /// </summary>
    public static void ApplyApplicationFamily(Application application, string configuredFamily)
    {
        ArgumentNullException.ThrowIfNull(application);
        ApplyApplicationFamily(
            application,
            string.IsNullOrWhiteSpace(configuredFamily)
                ? FontFamily.Default
                : new FontFamily(configuredFamily.Trim()));
    }

    /// <summary>
    /// Publishes the application-wide font family and the optical paddings derived from it.
    /// </summary>
    public static void ApplyApplicationFamily(Application application, FontFamily family)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(family);

        // Both keys get the same family so application text and content controls stay in step.
        application.Resources[ApplicationFamilyResourceKey] = family;
        application.Resources[ContentControlFamilyResourceKey] = family;
        // Paddings depend on the family's metrics, so they must be recomputed whenever the family
        // changes.
        OpticalContentPadding.Apply(application, family);
    }
}

/// <summary>
/// Optical inner pads for the toolbar press buttons: the vertical budget splits in
/// font-metric proportion so glyphs land near the optical center.
/// </summary>
public static class OpticalContentPadding
{
    /// <summary>Theme resource for square tool buttons: 9 horizontal, 10 font-proportioned vertical.</summary>
    public const string ToolButtonPaddingKey = "ToolButtonPadding";

    /// <summary>Theme resource for compact command rows: 8 horizontal, 6 font-proportioned vertical.</summary>
    public const string CompactRowPaddingKey = "CompactRowPadding";

    /// <summary>Theme resource for the ± steppers' pin chip: a font-proportioned negative top lift.</summary>
    public const string StepperControlPaddingKey = "StepperControlPadding";

    /// <summary>
    /// Each vertical budget is split between top and bottom; the horizontal value is used unchanged
    /// on both sides.
    /// </summary>
    const double ToolHorizontal = 9, ToolVerticalBudget = 10, ToolFontSize = 12;
    const double CompactHorizontal = 8, CompactVerticalBudget = 6, CompactFontSize = 12;
    const double StepperFontSize = 16;
    const double ApproximateCapHeightRatio = .72;
    internal const double ApproximateSymbolHeightRatio = .5;
    /// <summary>
    /// A factor of 1 leaves the raw swing unscaled.
    /// </summary>
    const double CalibrationFactor = 1;
    const double MaxSwingPx = 4;

    /// <summary>
    /// Publishes the redistributed pads computed for <paramref name="family"/>.
    /// </summary>
    public static void Apply(Application application, FontFamily family)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(family);

        var tool = ComputeSwingPx(family, ToolFontSize, ApproximateCapHeightRatio);
        var compact = ComputeSwingPx(family, CompactFontSize, ApproximateCapHeightRatio);
        // The stepper centres a symbol rather than capitals, so it uses the smaller height ratio.
        var stepper = ComputeSwingPx(family, StepperFontSize, ApproximateSymbolHeightRatio);
        application.Resources[ToolButtonPaddingKey] = RedistributedPadding(ToolHorizontal, ToolVerticalBudget, tool);
        application.Resources[CompactRowPaddingKey] = RedistributedPadding(CompactHorizontal, CompactVerticalBudget, compact);
        // Only a top offset is published; a positive swing lifts the chip upward by that many
        // pixels.
        application.Resources[StepperControlPaddingKey] = new Thickness(0, -stepper, 0, 0);
    }

    static Thickness RedistributedPadding(double horizontal, double verticalBudget, double swing)
    {
        // The swing is clamped to half the budget so neither side goes negative. Example: budget
        // 10 and swing 2 give top 3, bottom 7; swing 6 clamps to 5, giving top 0, bottom 10.
        var half = verticalBudget / 2;
        var clamped = Math.Clamp(swing, -half, half);
        return new(horizontal, half - clamped, horizontal, half + clamped);
    }

    /// <summary>
    /// The font-proportioned Y swing in logical pixels derived from <paramref name="family"/>'s
    /// vertical metrics, clamped to ±4. <paramref name="referenceHeightRatio"/> is the share of the
    /// ascent taken as the centered character height. A family without usable metrics yields zero swing.
    /// </summary>
    internal static double ComputeSwingPx(
        FontFamily family, double fontSize, double referenceHeightRatio = .72)
    {
        // A zero or negative size yields no swing instead of a nonsensical scale.
        if (fontSize <= 0) return 0;

        var typeface = new Typeface(family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        if (!FontManager.Current.TryGetGlyphTypeface(typeface, out var glyphTypeface)
            || glyphTypeface is null)
        {
            return 0;
        }

        var metrics = glyphTypeface.Metrics;
        // A zero em height would divide by zero, so it yields no swing.
        if (metrics.DesignEmHeight <= 0) return 0;

        // Metrics may report ascent or descent as negative, so magnitudes are taken.
        var ascent = Math.Abs(metrics.Ascent);
        var descent = Math.Abs(metrics.Descent);
        var lineGap = Math.Abs(metrics.LineGap);

        if (ascent <= 0) return 0;

        var referenceHeight = ascent * referenceHeightRatio;
        // Half the difference between space below the reference height and above it, converted
        // from design units to pixels at this size. Example: em 1000, ascent 900, descent 200, gap
        // 0, ratio .72 gives -(200 - 900 + 648) / 1000 * 12 / 2 = 0.312.
        var raw = -(descent + lineGap - ascent + referenceHeight) / metrics.DesignEmHeight * fontSize * CalibrationFactor / 2;
        return Math.Clamp(raw, -MaxSwingPx, MaxSwingPx);
    }
}
