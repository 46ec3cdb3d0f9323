/*
 * Links an owner tag to a target tag with a score and a position.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerTagInitialRelationship(
    Guid OwnerTagId,
    Guid TargetTagId,
    int Score,
    int Order);
