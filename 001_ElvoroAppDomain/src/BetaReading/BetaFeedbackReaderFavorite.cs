/*
 * Immutable favorite for one reader: artifact, workspace, target and route ids, target kind,
 * optional imported labels and covered-scene count.
 */
namespace Elvoro.AppDomain.BetaReading;

public sealed record BetaFeedbackReaderFavorite(
    Guid ArtifactId,
    Guid WorkspaceId,
    string ReaderName,
    Guid TargetId,
    BetaFeedbackTargetKind TargetKind,
    string? ImportedLevelName,
    string? FeedbackLevelKey,
    Guid StoryRouteId,
    string? ImportedStoryRouteName,
    string? ImportedStoryPath,
    string? ImportedTitle,
    int ImportedCoveredSceneCount);
