/*
 * Init-only location tag record with an id, a name and a required colour, separate profile and
 * icon appearance, a trait folder id, a starting story value, an importance flag, gallery image
 * ids and relationship seeds.
 */
using System;
using System.Collections.Generic;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Tags;

public sealed class LocationTagDto : IDto
{
	public Guid Id { get; init; }
	public string Name { get; init; } = string.Empty;

	// Color always present; stored for easy JSON readability.
	// Tags can *optionally* override the type color by setting a tag-level color.
	public required ItemColorDto Color { get; init; }

	/// <summary>
	/// Profile and icon appearance are two independent sets of fields, and each field is nullable,
	/// so null leaves that part unset.
	/// </summary>
	public Guid? ProfileImageId { get; init; }
	public string? ProfileGlyph { get; init; }
	public string? ProfileWeight { get; init; }
	public string? ProfileColorHex { get; init; }
	public Guid? IconImageId { get; init; }
	public string? IconGlyph { get; init; }
	public string? IconWeight { get; init; }
	public string? IconColorHex { get; init; }
	public Guid TraitFolderId { get; init; }
	public int StoryStartValue { get; init; }
	public bool IsImportant { get; init; }
	/// <summary>
	/// Both lists default to the shared empty array, which cannot be added to, so a new list must
	/// be assigned through init instead.
	/// </summary>
	public IReadOnlyList<Guid> GalleryImageIds { get; init; } = Array.Empty<Guid>();
	public IReadOnlyList<TagRelationshipSeedDto> RelationshipStarts { get; init; } = Array.Empty<TagRelationshipSeedDto>();
}
