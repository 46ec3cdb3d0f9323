/*
 * Immutable records tie an owner tag to another tag or a scene, each ordered by an integer; the
 * scene entry also carries a scene index.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerTagBreadcrumb(
    Guid OwnerTagId,
    Guid TargetTagId,
    int Order,
    bool IsCurrent);

public sealed record ViewerTagContained(
    Guid OwnerTagId,
    Guid TargetTagId,
    int Order);

public sealed record ViewerTagSceneEntry(
    Guid OwnerTagId,
    Guid SceneId,
    ViewerTagSceneEntryKind Kind,
    int Order,
    int SceneIndex);
