/*
 * Round-trips trait-filter presets between the library manager's preset store and records.
 * Serialize copies the name, the sort flag and the criteria, in order. Extract rebuilds each
 * criterion from its three fields, builds the preset and registers it in the pool under its id. No
 * pool lookups are made while extracting, since criteria keep raw scope and tag ids.
 */
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Library.Graph;
using Elvoro.Persistence.Registry;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.Persistence.Serializers.Library.Graph;

/// <summary>
/// Trait-filter presets, collected from the library manager's preset store. Each preset keeps its name, its
/// sort flag and its list of criteria (scope id, folder flag and target tag id).
/// </summary>
internal sealed class TraitFilterPresetSerializer : EntitySerializer<TraitFilterPreset, TraitFilterPresetDto>
{
    public override int Layer => 0;

    public override string RecordKind => "entity.trait-filter-preset";

    protected override TraitFilterPresetDto Serialize(TraitFilterPreset domain)
    {
        return new TraitFilterPresetDto
        {
            Id = domain.Id,
            Name = domain.Name,
            SortByConnectedness = domain.SortByConnectedness,
            Criteria = domain.Criteria
                             .Select(criterion => new TraitFilterCriterionDto
                             {
                                 ScopeId = criterion.ScopeId,
                                 IsFolder = criterion.IsFolder,
                                 TargetTagId = criterion.TargetTagId,
                             })
                             .ToList(),
        };
    }

    protected override TraitFilterPreset Extract(TraitFilterPresetDto dto, ObjectPool pool)
    {
        // ToList materializes the criteria before the preset is built; an empty criteria list
        // yields a preset with no criteria.
        var criteria = dto.Criteria
                          .Select(criterionDto => new TraitFilterCriterion(criterionDto.ScopeId,
                                                                           criterionDto.IsFolder,
                                                                           criterionDto.TargetTagId))
                          .ToList();

        var preset = new TraitFilterPreset(dto.Id, dto.Name, criteria, dto.SortByConnectedness);
        // The preset is keyed in the pool by its own id, so a later record can find it by that
        // value.
        pool.Register(preset.Id, preset);
        return preset;
    }

    protected override IEnumerable<TraitFilterPreset> CollectFrom(ProjectManager project) =>
        project.LibraryManager.TraitFilterPresets.Presets;
}
