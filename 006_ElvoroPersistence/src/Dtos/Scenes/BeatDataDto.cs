/*
 * Persisted beat: a title, a description with its own format spans, tag ids, and tag shifts. All
 * lists start empty, so a beat built without them carries no nulls.
 */
namespace Elvoro.Persistence.Dtos.Scenes;

using System;
using System.Collections.Generic;

using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.Interfaces;

public sealed class BeatDataDto : IDto
{
    public Guid Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public List<Guid> TagIds { get; init; } = new List<Guid>();
    public List<TagShiftDto> Shifts { get; init; } = new List<TagShiftDto>();
    public List<FormatSpanDto> DescriptionFormats { get; init; } = new List<FormatSpanDto>();
}
