/*
 * Two light records that point at shared scene data by SceneDataId; SceneDto also carries a color,
 * while PotentialSceneDto does not.
 */
namespace Elvoro.Persistence.Dtos.Scenes;

using System;

using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Interfaces;

public sealed class SceneDto : IDto
{
    public Guid Id { get; init; }
    public Guid SceneDataId { get; init; }
    public ItemColorDto Color { get; init; } = new ItemColorDto();
}

public sealed class PotentialSceneDto : IDto
{
    public Guid Id { get; init; }
    public Guid SceneDataId { get; init; }
}
