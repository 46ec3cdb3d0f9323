/*
 * Persisted shape of a library definition folder: an id and name, a list of reference DTOs for the
 * items it holds, a definition kind, and optional icon fields.
 */
using Elvoro.Persistence.Dtos.Shared.Refs;

using Elvoro.AppDomain.Library.Definitions;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Definitions;

public sealed class LibraryDefinitionFolderDto : IDto
{
    public Guid Id { init; get; }
    public string Name { init; get; } = string.Empty;

    public List<LibraryDefinitionExploreRefDto> Items { init; get; } = [];

    public LibraryDefinitionKind Kind { init; get; }

    /// <summary>
    /// Each icon field is nullable and has no initializer, so it stays null unless set during
    /// initialization.
    /// </summary>
    public string? IconGlyph { init; get; }
    public string? IconWeight { init; get; }
    public string? IconColorHex { init; get; }
    public Guid? IconAssetId { init; get; }
}
