/*
 * Stores timeline entries as their id, custom title and the ids of picked choice focuses, and
 * recreates them on load.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Workspace;

internal sealed class TimelineEntrySerializer : EntitySerializer<TimelineEntry, TimelineEntryDto>
{
    public override int Layer => 19;
    public override string RecordKind => "entity.timeline-entry";

    protected override TimelineEntryDto Serialize(TimelineEntry domain)
    {
        return new TimelineEntryDto
        {
            Id = domain.Id.Value,
            CustomTitle = domain.CustomTitle,
            PickedChoiceFocusIds = domain.PickedChoiceFocusIds.Select(id => id.Value).ToList(),
        };
    }

    protected override TimelineEntry Extract(TimelineEntryDto dto, ObjectPool pool)
    {
        // Focus ids are wrapped as they are, with no pool lookup, so unlike the other workspace
        // serializers an unknown focus id does not stop loading.
        var entry = new TimelineEntry(
            new TimelineEntryId(dto.Id),
            dto.CustomTitle,
            dto.PickedChoiceFocusIds.Select(id => new FocusId(id)).ToList());
        pool.Register(entry.Id.Value, entry);
        return entry;
    }

    protected override IEnumerable<TimelineEntry> CollectFrom(ProjectManager project) =>
        project.Workspaces.SelectMany(workspace => workspace.TimelineManager.Entries)
            .Where(entry => !string.IsNullOrWhiteSpace(entry.CustomTitle));
}
