using System;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Tags;

/// <summary>
/// Color is required, so a type without a color in the JSON fails to deserialize; tags fall back to
/// this color unless they set their own.
/// </summary>
public sealed class TagTypeDto : IDto
{
	public Guid Id { get; init; }

	public string Name { get; init; } = string.Empty;

	// Default color for all tags of this type. Used by UI/exports.
	public required ItemColorDto Color { get; init; }
	public string? IconGlyph { get; init; }
	public string? IconWeight { get; init; }
	public Guid? IconAssetId { get; init; }
	public Guid DefaultFolderTraitFolderId { get; init; }
}
