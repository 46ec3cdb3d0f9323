/*
 * Typed reference to a scene: a kind enum plus the scene's id.
 */
namespace Elvoro.Persistence.Dtos.Shared.Refs;

using System;

using Elvoro.Persistence.Dtos.Shared.Kinds;

public sealed class SceneExploreRefDto
{
    public SceneExploreKind Kind { get; init; }
    public Guid Id { get; init; }
}
