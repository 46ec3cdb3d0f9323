/*
 * Maps a valence and magnitude to icon names and arrow glyphs, and steps them through click
 * cycles. Any magnitude above 1 counts as major, not only 3.
 */
namespace Elvoro.VisualCore.Presentation;

public static class ShiftTier
{
    public const int NormalMagnitude = 1;
    public const int MajorMagnitude = 3;

    public static bool IsMajor(int magnitude) => magnitude > NormalMagnitude;

    public static string Icon(int? valence, int magnitude) => valence switch
    {
        > 0 => IsMajor(magnitude) ? "caret-double-up" : "caret-up",
        < 0 => IsMajor(magnitude) ? "caret-double-down" : "caret-down",
        null => "circle-dashed",
        _ => "circle"
    };

    /// <summary>
    /// Cycle: none, up, double up, down, double down, then none again; valence 0 restarts at up.
    /// </summary>
    public static (int? Valence, int Magnitude) NextChipState(int? valence, int magnitude) =>
        valence switch
        {
            > 0 => IsMajor(magnitude)
                ? (-1, NormalMagnitude)
                : (1, MajorMagnitude),
            < 0 => IsMajor(magnitude)
                ? (null, NormalMagnitude)
                : (-1, MajorMagnitude),
            0 => (1, NormalMagnitude),
            _ => (1, NormalMagnitude)
        };

    /// <summary>
    /// Same cycle without the empty state, so double down wraps to up; valence 0 takes the negative
    /// branch, turning (0,1) into (-1,3).
    /// </summary>
    public static (int Valence, int Magnitude) NextRelationState(int valence, int magnitude) =>
        valence > 0
            ? IsMajor(magnitude) ? (-1, NormalMagnitude) : (1, MajorMagnitude)
            : IsMajor(magnitude) ? (1, NormalMagnitude) : (-1, MajorMagnitude);

    public static string ArrowGlyph(int? valence, int magnitude) => valence switch
    {
        > 0 => IsMajor(magnitude)
            ? "⇑"
            : "↑",
        null or 0 => "•",
        _ => IsMajor(magnitude)
            ? "⇓"
            : "↓"
    };
}
