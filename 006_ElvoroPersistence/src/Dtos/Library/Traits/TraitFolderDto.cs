/*
 * Init-only folder record holding an id, a name, TagItemRefDto entries in stored order (empty by
 * default) and nullable icon glyph, weight, colour hex and asset id.
 */
using System;
using System.Collections.Generic;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Traits;

public sealed class TraitFolderDto : IDto
{
	public Guid Id { get; init; }
	public string Name { get; init; } = string.Empty;
	public List<TagItemRefDto> Items { get; init; } = [];
	public string? IconGlyph { get; init; }
	public string? IconWeight { get; init; }
	public string? IconColorHex { get; init; }
	public Guid? IconAssetId { get; init; }
}
