/*
 * Init-only folder record for background notes, holding an id, a name, a list of note references
 * that starts empty, and nullable icon glyph, weight, colour hex and asset id, where null means
 * the setting is absent.
 */
using System;
using System.Collections.Generic;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library;

/// <summary>Library explorer folder for background notes; ordered membership list.</summary>
public sealed class BackgroundNoteFolderDto : IDto
{
	public Guid Id { get; init; }
	public string Name { get; init; } = string.Empty;
	public List<BackgroundNoteExploreRefDto> Items { get; init; } = [];
	public string? IconGlyph { get; init; }
	public string? IconWeight { get; init; }
	public string? IconColorHex { get; init; }
	public Guid? IconAssetId { get; init; }
}
