using System;
using System.Collections.Generic;
using Elvoro.Persistence.Dtos.Scenes;
using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Background;

/// <summary>
/// Images are stored as asset ids and resolved from the pool. Draft is required, so JSON that
/// omits it fails to deserialize instead of producing a note with no draft.
/// </summary>
public sealed class BackgroundNoteDto : IDto
{
	public Guid Id { get; init; }
	public string Title { get; init; } = string.Empty;
	public List<Guid> ImageIds { get; init; } = new List<Guid>();
	public required BackgroundNoteDraftDto Draft { get; init; }
}

/// <summary>
/// The note's draft: like a scene draft's text, spans and snapshots, without beat checklists.
/// Spans hold Start and Length offsets into Text.
/// </summary>
public sealed class BackgroundNoteDraftDto
{
	public string Text { get; init; } = string.Empty;
	public List<TextAnnotationDto> Annotations { get; init; } = new List<TextAnnotationDto>();
	public List<FormatSpanDto> Formats { get; init; } = new List<FormatSpanDto>();
	public List<DraftCommentDto> Comments { get; init; } = new List<DraftCommentDto>();
	public List<DraftSnapshotDto> Snapshots { get; init; } = new List<DraftSnapshotDto>();
}
