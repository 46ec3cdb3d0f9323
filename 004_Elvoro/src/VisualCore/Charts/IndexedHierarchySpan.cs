/*
 * Labelled ranges over item indexes: nested spans with a depth, flat buckets, and spans with
 * fractional bounds.
 */
namespace Elvoro.VisualCore.Charts;

public record struct IndexedHierarchySpan(
    string Label,
    int StartIndex,
    int EndIndex,
    int Depth,
    Guid? FolderId = null);

public readonly record struct IndexedHierarchyBucket(
    string Label,
    int StartIndex,
    int EndIndex);

public readonly record struct TiledHierarchySpan(
    string Label,
    double StartIndex,
    double EndIndex,
    int Depth);
