namespace Elvoro.VisualCore.Library.Graph;

/// <summary>
/// One trait-map criterion: scope plus optional relation tag.
/// Null target matches either relation direction.
/// </summary>
public sealed record TraitFilterCriterion(
    Guid ScopeId,
    bool IsFolder,
    Guid? TargetTagId = null);
