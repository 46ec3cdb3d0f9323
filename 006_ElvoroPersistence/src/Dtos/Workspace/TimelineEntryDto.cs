namespace Elvoro.Persistence.Dtos.Workspace;

using System;
using System.Collections.Generic;

using Elvoro.Persistence.Interfaces;

/// <summary>
/// Timeline entry with an optional custom title that stays null when unset, plus the ids of the
/// chosen foci.
/// </summary>
public sealed class TimelineEntryDto : IDto
{
    public Guid Id { get; init; }
    public string? CustomTitle { get; init; }
    public List<Guid> PickedChoiceFocusIds { get; init; } = new List<Guid>();
}
