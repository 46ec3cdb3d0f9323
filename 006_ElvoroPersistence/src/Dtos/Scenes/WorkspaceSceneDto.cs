/*
 * Places a scene on the workspace as a span given by Start and Length.
 */
namespace Elvoro.Persistence.Dtos.Scenes;

using System;

using Elvoro.Persistence.Interfaces;

public sealed class WorkspaceSceneDto : IDto
{
    public Guid Id { get; init; }
    public Guid SceneId { get; init; }
    public int Start { get; init; }
    public int Length { get; init; }
}
