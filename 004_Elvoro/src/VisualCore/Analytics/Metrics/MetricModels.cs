/*
 * Records that carry one scene's metric value, summary statistics for a series, and how many
 * scenes have a value set.
 */
namespace Elvoro.VisualCore.Analytics.Metrics;

public sealed record MetricPoint(
    int SceneIndex,
    Guid SceneId,
    string SceneTitle,
    double? Value);

public sealed record MetricStats(
    int PeakSceneIndex,
    Guid PeakSceneId,
    string PeakSceneTitle,
    double PeakValue,
    double BiggestJump,
    int BiggestJumpAtIndex,
    int LongestRisingRunSteps,
    int RisingRunStartIndex,
    double AverageValue);

public sealed record MetricCoverage(int Set, int Total)
{
    /// <summary>
    /// A zero total yields 0 instead of dividing; 3 of 4 gives 0.75.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : (double)Set / Total;
    public bool IsComplete => Set == Total && Total > 0;
}
