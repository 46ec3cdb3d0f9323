/*
 * Turns a sequence of development shifts into line-chart point specs by keeping a running sum from
 * a start value, so each point holds the start plus every weight up to and including its shift.
 * The labelled builder adds a compact glyph-and-title label and a colour chosen by valence sign.
 * The values-only builder emits the same path with no labels or colours.
 */
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// UI-only label shaping for the arc development line. The shared visual core owns shift order
/// and quantity semantics; this builder only shapes those values into line draw specs.
/// </summary>
public static class LineArcSeriesBuilder
{
    private const int CompactLabelTextMaxChars = 18;

    /// <summary>
    /// Example: start 10 with weights +2 and -5 gives values 12 and 7. The start value itself never
    /// gets its own point, and an empty shift list yields an empty array.
    /// </summary>
    public static IReadOnlyList<LineDatumSpec> BuildCumulative(
        IReadOnlyList<DevelopmentShift> shifts,
        int startValue,
        RgbaColor positive,
        RgbaColor negative,
        RgbaColor neutral)
    {
        ArgumentNullException.ThrowIfNull(shifts);
        var specs = new LineDatumSpec[shifts.Count];
        var value = startValue;
        for (var index = 0; index < shifts.Count; index++)
        {
            var shift = shifts[index];
            value += shift.Weight;
            specs[index] = new LineDatumSpec(
                value,
                CompactShiftLabel(shift),
                ActiveShiftLabel(shift),
                ResolveValenceColor(shift.Valence, positive, negative, neutral),
                ShowMarker: true);
        }

        return specs;
    }

    /// <summary>
    /// The label-free payload carrying only the cumulative quantity path.
    /// </summary>
    public static IReadOnlyList<LineDatumSpec> BuildCumulativeValues(
        IReadOnlyList<DevelopmentShift> shifts,
        int startValue)
    {
        ArgumentNullException.ThrowIfNull(shifts);
        var specs = new LineDatumSpec[shifts.Count];
        var value = startValue;
        for (var index = 0; index < shifts.Count; index++)
        {
            value += shifts[index].Weight;
            specs[index] = new LineDatumSpec(value, null, null, null, ShowMarker: true);
        }

        return specs;
    }

    private static RgbaColor ResolveValenceColor(
        int valence,
        RgbaColor positive,
        RgbaColor negative,
        RgbaColor neutral)
    {
        if (valence > 0)
        {
            return positive;
        }

        // A valence of exactly zero falls through to the neutral colour.
        return valence < 0 ? negative : neutral;
    }

    private static string CompactShiftLabel(DevelopmentShift shift)
    {
        // A blank or whitespace title falls back to a one-based scene tag, so SceneIndex 0 reads
        // "s1".
        var headword = string.IsNullOrWhiteSpace(shift.BeatTitle)
            ? $"s{shift.SceneIndex + 1}"
            : TrimLabel(shift.BeatTitle, CompactLabelTextMaxChars);
        return ShiftGlyph(shift) + " " + headword;
    }

    private static string ActiveShiftLabel(DevelopmentShift shift)
    {
        return string.Empty;
    }

    private static string ShiftGlyph(DevelopmentShift shift) => shift.Valence > 0
        ? "↑"
        : shift.Valence < 0 ? "↓" : "·";

    private static string TrimLabel(string text, int maximumCharacters)
    {
        // Whitespace is trimmed before the length test, so padding never forces truncation.
        var trimmed = text.Trim();
        // With the limit 18, a 25-character title keeps 15 characters plus "..." for 18 in total.
        // Math.Max keeps at least one character when the limit is below 4.
        return trimmed.Length <= maximumCharacters
            ? trimmed
            : trimmed[..Math.Max(1, maximumCharacters - 3)] + "...";
    }
}
