namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
/// Pure arithmetic for sizing the editor's prose column against its side panels.
/// </summary>
/// <remarks>
/// The prose column is the one column that wants to shrink. When a panel drag is short
/// of space, the squeeze falls on the writing surface, down to its minimum width.
/// </remarks>
public static class EditorPanelColumnMath
{
    /// <summary>
    /// How many pixels a panel drag may push past the gutter before the prose column
    /// starts to yield. Within this distance the panel stops at the gutter and the prose
    /// keeps its measure. It is a resistance, not a shared boundary.
    /// </summary>
    public const double ProseShrinkResistancePx = 12.0;

    /// <summary>
    /// Resolves a user drag of the prose/panel gutter. Returns the panel width to enact
    /// and the prose measure to leave behind.
    /// </summary>
    /// <remarks>
    /// The proposed width is first clamped to the panel's minimum. Up to
    /// <see cref="ProseShrinkResistancePx"/> past the gutter, the panel is held at the
    /// gutter and the prose measure is unchanged. Beyond that, the prose gives up the
    /// excess until it reaches its minimum width, and the panel grows by exactly what the
    /// prose gave up.
    /// </remarks>
    public static (double PanelWidth, double ProseMeasure) ResolvePanelDragAgainstProse(
        double proposedPanelWidth, double panelMinWidth,
        double gutterWidthAtDragStart, double proseMeasureAtDragStart, double proseMinWidth)
    {
        // Clamp first, so a drag below the minimum never reaches the prose arithmetic.
        double panelWidth = Math.Max(panelMinWidth, proposedPanelWidth);
        // This is how far the drag reaches past the gutter, not a prose width.
        double proposedProse = panelWidth - gutterWidthAtDragStart;
        // A drag at or inside the gutter keeps its own width. A drag up to 12 px past it is held
        // at the gutter, and the prose keeps its measure.
        if (proposedProse <= ProseShrinkResistancePx)
            return (Math.Min(panelWidth, gutterWidthAtDragStart), proseMeasureAtDragStart);

        double excess = proposedProse - ProseShrinkResistancePx;
        double proseMeasure = Math.Max(proseMinWidth, proseMeasureAtDragStart - excess);
        // Use what the prose actually gave up, not the excess, so the panel stops growing once the
        // prose hits its floor. Example: gutter 300, prose 600, minimum 400, proposed 330 gives an
        // overshoot of 30, an excess of 18, prose 582 and panel 318.
        double actualShrink = proseMeasureAtDragStart - proseMeasure;
        return (gutterWidthAtDragStart + actualShrink, proseMeasure);
    }

    /// <summary>
    /// Snaps a proposed prose boundary to the even split when it is within
    /// <paramref name="detentTolerance"/> of it. The snap is a detent, not a wall: a
    /// drag moving away is free.
    /// </summary>
    public static double ResolveSplitBoundary(double proposedBodyWidth, double totalWidth, double detentTolerance)
    {
        double midpoint = totalWidth / 2.0;
        // The tolerance is inclusive. A zero tolerance snaps only an exact midpoint.
        return Math.Abs(proposedBodyWidth - midpoint) <= detentTolerance ? midpoint : proposedBodyWidth;
    }
}
