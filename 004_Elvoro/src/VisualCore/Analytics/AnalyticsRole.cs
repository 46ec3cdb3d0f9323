namespace Elvoro.VisualCore.Analytics;

/// <summary>One computed thread role for one source and tag.</summary>
public sealed record AnalyticsRole(
    AnalyticsSourceKind SourceKind,
    Guid SourceId,
    Guid TagId,
    AnalyticsThreadRole Role);
