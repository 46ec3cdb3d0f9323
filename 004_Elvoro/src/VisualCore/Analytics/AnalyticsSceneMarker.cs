namespace Elvoro.VisualCore.Analytics;

/// <summary>Identifies seeded narrative markers without exposing separate fields per marker.</summary>
public sealed record AnalyticsSceneMarker(Guid SceneId, Guid MarkerId);
