/*
 * Persists workspace lanes as a length plus the ordered ids of the focuses they contain. On load,
 * each lane is rebuilt by resolving those ids to Focus objects already in the pool, and any
 * unknown id fails with SqliteStoreValidationException. Both the regular and the background lanes
 * of every workspace are collected.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Workspace;

internal sealed class LaneSerializer : EntitySerializer<Lane, LaneDto>
{
    public override int Layer => 20;
    public override string RecordKind => "entity.lane";

    protected override LaneDto Serialize(Lane domain)
    {
        return new LaneDto
        {
            Id = domain.Id.Value,
            Length = domain.Length,
            FocusIds = domain.Focuses.Items.Select(focus => focus.Id.Value).ToList(),
        };
    }

    protected override Lane Extract(LaneDto dto, ObjectPool pool)
    {
        var focuses = TrackFactory.NewBoundedSegResize<Focus>(16, dto.Length);
        var lane = new Lane(new LaneId(dto.Id), focuses, dto.Length);
        foreach (var focusId in dto.FocusIds)
        {
            // Focuses are added back in their stored order, and an unknown id stops the lane
            // before it is registered.
            if (pool.TryGet<Focus>(focusId, out var focus))
                lane.Focuses.Add(focus);
            else
                throw new SqliteStoreValidationException($"Lane {dto.Id} references missing Focus {focusId}.");
        }

        pool.Register(lane.Id.Value, lane);
        return lane;
    }

    protected override IEnumerable<Lane> CollectFrom(ProjectManager project) =>
        project.Workspaces.SelectMany(entry => entry.Workspace.Lanes.Items.Concat(entry.Workspace.BackgroundLanes.Items));
}
