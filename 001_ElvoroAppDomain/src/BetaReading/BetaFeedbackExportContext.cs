namespace Elvoro.AppDomain.BetaReading;

/// <summary>The exact book identity an export belongs to.</summary>
public sealed record BetaFeedbackExportContext(
    Guid WorkspaceId,
    string BookName,
    string StoryRoute = "All scenes",
    Guid StoryRouteId = default);
