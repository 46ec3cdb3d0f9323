namespace Elvoro.VisualCore.Analytics;

/// <summary>A computed semantic relation from one tag to another within a source.</summary>
public sealed record AnalyticsRelation(
    AnalyticsSourceKind SourceKind,
    Guid SourceId,
    Guid FromTagId,
    Guid ToTagId);
