/*
 * Labelled inclusive range of scene indexes, optionally tied to a folder.
 */
namespace Elvoro.VisualCore.Analytics.Metrics;

public readonly record struct MetricSectionSpan(
    string Label,
    int StartIndex,
    int EndIndex,
    Guid? FolderId = null);
