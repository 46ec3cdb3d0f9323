using Elvoro.VisualCore.Charts;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Pure shape helpers for a chart callout box. Both the code that builds the box and the code that places it use
/// these helpers, so they always agree on its size.
/// </summary>
internal static class CalloutBoxGeometry
{
    // Avalonia can't be measured here, so the box width is ESTIMATED from the average glyph advance of the
    // style's typeface.
    private const double AverageGlyphWidthFactor = 0.55;
    /// <summary>
    /// Added once to the width, not per side.
    /// </summary>
    private const double HorizontalPadding = 8;
    private const double VerticalPadding = 6;
    /// <summary>
    /// Applied to the text estimate before padding, so the narrowest box is 32 wide.
    /// </summary>
    private const double MinimumWidth = 24;                // below this, a short value gets a puny box

    /// <summary>
    /// Total badge extent (width, height) for a value text of the given length, independent of position. The two
    /// quantities every box geometry derives from.
    /// </summary>
    internal static (double Width, double Height) EstimateSize(double fontSize, int characterCount) =>
        (Math.Max(MinimumWidth, characterCount * fontSize * AverageGlyphWidthFactor) + HorizontalPadding,
         fontSize + VerticalPadding);

    /// <summary>
    /// A box's world rectangle from its top-left and extent. ONE rule for both box builders, so they cannot drift.
    /// </summary>
    internal static Rect ToRect(double left, double top, double width, double height) =>
        new((int)Math.Round(left), (int)Math.Round(top), (int)Math.Round(left + width), (int)Math.Round(top + height));
}
