/*
 * Immutable per-thread summary of last appearance, open plants and ending counts, whose hover text
 * ThreadHealthCalculator builds on each read.
 */
namespace Elvoro.VisualCore.Analytics.Diagnostics;

public sealed record ThreadHealthSummary(
    Guid TagId,
    string ThreadName,
    int? LastAppearanceSceneIndex,
    Guid? LastAppearanceSceneId,
    string LastAppearanceSceneTitle,
    int OpenPlantCount,
    int UnresolvedEndingCount,
    int TotalEndingCount,
    bool EndingCountCapped
)
{
    public string HoverText => ThreadHealthCalculator.BuildHoverText(this);
}
