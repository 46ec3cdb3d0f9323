/*
 * Carries one Explore section's label and counts, with defaults for folder order, aggregation
 * depth and layer naming.
 */
namespace Elvoro.VisualCore.Analytics.Explore;

public readonly record struct ExploreSectionFact(
    Guid? FolderId,
    string Label,
    int CharacterCount,
    int LocationCount,
    int PairCount,
    int FolderOrder = int.MaxValue,
    int AggregationDepth = 0,
    string LayerLabel = "",
    bool HasAuthoredLayerName = false);
