namespace Elvoro.Persistence.Dtos.Workspace;

using System;
using System.Collections.Generic;

using Elvoro.Persistence.Interfaces;

/// <summary>
/// A lane lists its foci by id, with the list keeping their order, and stores a length.
/// </summary>
public sealed class LaneDto : IDto
{
    public Guid Id { get; init; }
    public List<Guid> FocusIds { get; init; } = new List<Guid>();
    public int Length { get; init; }
}
