/*
 * Persisted form of a character tag: a required color, optional profile and icon images or glyphs,
 * gallery image ids, the owning trait folder, relationship seeds, a story start value and an
 * importance flag.
 */
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Tags;

public sealed class CharacterTagDto : IDto
{
    /// <summary>
    /// Marked required, so every object initializer must set Color; the other properties fall back
    /// to null, zero, false, an empty string or an empty list.
    /// </summary>
    public required ItemColorDto Color { init; get; }
    public Guid? ProfileImageId { init; get; }
    public string? ProfileGlyph { init; get; }
    public string? ProfileWeight { init; get; }
    public string? ProfileColorHex { init; get; }
    public Guid? IconImageId { init; get; }
    public string? IconGlyph { init; get; }
    public string? IconWeight { init; get; }
    public string? IconColorHex { init; get; }
    public IReadOnlyList<Guid> GalleryImageIds { init; get; } = [];

    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;

    public Guid TraitFolderId { get; init; }

    public IReadOnlyList<TagRelationshipSeedDto> RelationshipStarts { init; get; } = [];

    public int StoryStartValue { init; get; }

    public bool IsImportant { init; get; }
}
