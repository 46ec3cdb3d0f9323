/*
 * Init-only tag folder record tied to a tag type through TypeId, holding a name, ordered tag
 * references and nullable icon settings.
 */
using System;
using System.Collections.Generic;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Tags;

public sealed class TagFolderDto : IDto
{
	public Guid Id { get; init; }

	/// <summary>
	/// Non-nullable, so when it is not set it reads as Guid.Empty rather than null.
	/// </summary>
	public Guid TypeId { get; init; }

	public string Name { get; init; } = string.Empty;

	// Ordered membership list; each entry identifies a concrete tag.
	public List<TagExploreRefDto> Items { get; init; } = [];
	public string? IconGlyph { get; init; }
	public string? IconWeight { get; init; }
	public string? IconColorHex { get; init; }
	public Guid? IconAssetId { get; init; }
}
