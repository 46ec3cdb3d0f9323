namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Immutable snapshot of one metric bar, already resolved against the axis scale.
/// </summary>
public sealed record BetaCompareMetricBarVm(
    string GroupLabel,
    string TimelineLabel,
    bool ShowsTimeline,
    double? Average,
    string AverageText,
    string ScoreCountText,
    double Fill,
    string ScaleText,
    bool HasData,
    bool IsHighest,
    bool IsLowest)
{
    /// <summary>
    /// Without a storyline, the label is the group name alone, so bars on one storyline read the
    /// same as plain group bars.
    /// </summary>
    public string Label => ShowsTimeline ? GroupLabel + " · " + TimelineLabel : GroupLabel;

    /// <summary>
    /// When HasData is false, AverageText, ScoreCountText and ScaleText are ignored; the tooltip
    /// says only that there were no answers.
    /// </summary>
    public string Tooltip => HasData
        ? Label + ": " + AverageText + " on a " + ScaleText + " scale, from " + ScoreCountText + "."
        : Label + ": no answers.";
}
