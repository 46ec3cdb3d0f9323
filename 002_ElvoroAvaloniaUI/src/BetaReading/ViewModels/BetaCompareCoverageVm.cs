/*
 * Turns one group's scored, total and orphan counts into display strings, a clamped bar fill and a
 * tooltip that names retired places only when some exist.
 */
using System;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// One targeted group's coverage: how much of the group's place data
// has been scored against the current story.
public sealed record BetaCompareCoverageVm(
    string Label,
    IBrush SwatchBrush,
    int ScoredCount,
    int TotalCount,
    int OrphanCount,
    string TimelineText,
    string VersionText = "")
{
    public bool HasVersionText => VersionText.Length > 0;
    public string CoverageText => $"{ScoredCount:N0} of {TotalCount:N0} in this story";
    /// <summary>
    /// A zero or negative total gives 0 and avoids dividing by zero; for example, 30 of 40 gives
    /// 0.75, and 50 of 40 clamps to 1.
    /// </summary>
    public double Fill => TotalCount <= 0 ? 0 : Math.Clamp((double)ScoredCount / TotalCount, 0, 1);

    public string RetiredText => OrphanCount == 1
        ? "1 place no longer in this story"
        : $"{OrphanCount:N0} places no longer in this story";
    public string RetiredPointerText => RetiredText + " · listed below";
    public bool HasOrphanTargets => OrphanCount > 0;
    public bool HasTimelineText => TimelineText.Length > 0;
    public string Tooltip => HasOrphanTargets
        ? $"{Label}: {CoverageText}, {RetiredText}."
        : $"{Label}: {CoverageText}.";
}
