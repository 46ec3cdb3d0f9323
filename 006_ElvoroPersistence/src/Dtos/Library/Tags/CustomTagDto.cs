/*
 * Persisted form of a custom tag, with the same fields as a character tag plus a TagTypeId guid.
 */
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Tags;

public sealed class CustomTagDto : IDto
{
    public required ItemColorDto Color { init; get; }
    /// <summary>
    /// A non-nullable Guid, so when it is not set it holds Guid.Empty rather than null.
    /// </summary>
    public Guid TagTypeId { init; get; }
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

    /// <summary>
    /// Starts as an empty list rather than null, so a reader can enumerate it without a null check
    /// when it is not set.
    /// </summary>
    public IReadOnlyList<TagRelationshipSeedDto> RelationshipStarts { init; get; } = [];

    public int StoryStartValue { init; get; }

    public bool IsImportant { init; get; }
}
