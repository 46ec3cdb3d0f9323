namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

/// <summary>
/// When a hover that waits for the pointer to rest is published: the pointer must stay within a
/// small rest tolerance of where the wait was armed, and the quiet period must have run out.
/// </summary>
internal static class HoverQuietPeriodPolicy
{
    /// <summary>True once <paramref name="durationTicks"/> have passed since <paramref name="armedAtTicks"/>.</summary>
    public static bool HasElapsed(long armedAtTicks, long nowTicks, long durationTicks) =>
        nowTicks - armedAtTicks >= durationTicks;

    /// <summary>
    /// True when a wait is armed and the pointer moved no farther than <paramref name="tolerance"/>
    /// from its anchor, so the wait keeps running instead of starting again.
    /// </summary>
    public static bool IsWithinRestTolerance(bool armed, double dx, double dy, double tolerance) =>
        armed && (dx * dx) + (dy * dy) <= tolerance * tolerance;
}
