/*
 * Saved trait filter preset: a named list of criteria plus a sort flag, where each criterion
 * points at either a folder or a tag definition and may name a target tag.
 */
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Graph;

public sealed class TraitFilterPresetDto : IDto
{
    public Guid Id { init; get; }
    public string Name { init; get; } = string.Empty;
    public List<TraitFilterCriterionDto> Criteria { init; get; } = [];

    public bool SortByConnectedness { init; get; }
}

public sealed class TraitFilterCriterionDto
{
    // Folder id, or the tag's definition id.
    public Guid ScopeId { init; get; }
    /// <summary>
    /// Selects which reading of ScopeId applies: true means a folder id, false means a tag's
    /// definition id.
    /// </summary>
    public bool IsFolder { init; get; }
    public Guid? TargetTagId { init; get; }
}
