namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// World-space measures the tree chart's node cards are drawn with, shared by the geometry that
/// attaches edges to them.
/// </summary>
internal static class TreeAffordanceTheme
{
    /// <summary>Corner radius of a focus card; edges meet the rounded border, not the box.</summary>
    public const double NodeCornerRadiusPx = 10;
}
