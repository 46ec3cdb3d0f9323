/*
 * Init-only trait record holding display text, its text annotations and format spans, linked image
 * ids and the id of its trait key, with each list starting empty.
 */
using System;
using System.Collections.Generic;
using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Traits;

public sealed class TraitDto : IDto
{
	public Guid Id { get; init; }
	public string DisplayText { get; init; } = string.Empty;
	public List<Guid> ImageIds { get; init; } = new();
	public Guid TraitKeyId { get; init; }
	public List<TextAnnotationDto> Annotations { get; init; } = new();
	public List<FormatSpanDto> Formats { get; init; } = new();
}
