/*
 * Immutable record of an ordered scene beat under an owner tag, with optional title and role.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerTagSceneBeat(
    Guid OwnerTagId,
    Guid SceneId,
    ViewerTagSceneEntryKind Kind,
    int Order,
    string? Title,
    ViewerThreadRole? Role);
