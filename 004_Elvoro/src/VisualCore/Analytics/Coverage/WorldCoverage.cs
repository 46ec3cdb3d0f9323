namespace Elvoro.VisualCore.Analytics.Coverage;

/// <summary>
/// How much of the project's defined worldbuilding is present in the current dataset, counted
/// over the authored World tag children.
/// </summary>
/// <param name="DefinedCount">Authored World tag children in this project.</param>
/// <param name="UsedCount">The defined entries present in the current dataset, as exact distinct membership.</param>
public sealed record WorldCoverage(int DefinedCount, int UsedCount)
{
    /// <summary>UsedCount / DefinedCount, in [0,1]; zero when nothing is defined.</summary>
    public double Fraction => DefinedCount <= 0 ? 0d : (double)UsedCount / DefinedCount;

    /// <summary>True when every defined entry is present in the dataset.</summary>
    public bool IsComplete => UsedCount >= DefinedCount;
}
