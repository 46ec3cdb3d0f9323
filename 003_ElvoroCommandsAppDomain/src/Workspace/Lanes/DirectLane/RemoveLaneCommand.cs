/*
 * Removes one or more lanes from a workspace's lane track by id. Admission refuses any lane that
 * holds the story's root focus or still holds any focus. The root focus id is read once, at
 * construction, and reused by the shadow copy.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
public class RemoveLaneCommand : IdentityRemoveCommand<Lane>
{
    private readonly Func<IdentityTrack<Lane>> _resolveLanes;
    private readonly IReadOnlyList<Guid> _laneIds;
    /// <summary>
    /// Snapshot taken at construction; later changes to the workspace root do not affect this
    /// command.
    /// </summary>
    private readonly FocusId? _rootFocusId;

    public RemoveLaneCommand(WorkspaceManager manager, IReadOnlyList<Lane> items)
        : this(
            () => manager.Lanes,
            items.Select(item => item.Id.Value).ToList(),
            manager.RootFocusId)
    {
    }
    public RemoveLaneCommand(Func<WorkspaceManager> resolveManager, IReadOnlyList<LaneId> removeIds)
            : this(
            () => resolveManager().Lanes,
            removeIds.Select(id => id.Value).ToList(),
            resolveManager().RootFocusId)
    {
    }

    private RemoveLaneCommand(
        Func<IdentityTrack<Lane>> resolveLanes,
        IReadOnlyList<Guid> laneIds,
        FocusId? rootFocusId)
        : base(resolveLanes, laneIds)
    {
        _resolveLanes = resolveLanes;
        _laneIds = laneIds;
        _rootFocusId = rootFocusId;
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        IdentityTrack<Lane> tracks = _resolveLanes();
        foreach (Guid laneId in _laneIds)
        {
            // The result is discarded, so the loop's only effect is whatever GetById does for an
            // id missing from the track.
            tracks.GetById(laneId);
        }
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        IdentityTrack<Lane> tracks = _resolveLanes();
        foreach (Guid laneId in _laneIds)
        {
            Lane lane = tracks.GetById(laneId);

            // refuse to remove the lane that holds the story's starting focus
            if (_rootFocusId is FocusId rootFocusId
                && lane.Focuses.Contains(rootFocusId.Value))
            {
                throw new HighLevelValidateException("The story's starting focus cannot be removed.");
            }

            // refuse while the lane still holds focuses
            if (lane.Focuses.Items.Count > 0)
            {
                throw new HighLevelValidateException(
                    $"The lane still holds {lane.Focuses.Items.Count} focus(es); "
                    + "empty it before removing the lane.");
            }
        }
    }

    protected override Command CreateShadowCommand()
    {
        IdentityTrack<Lane> clonedLanes = _resolveLanes().CloneShallow();
        // The same id list and root snapshot are shared with the shadow; only the lane track is
        // cloned.
        return new RemoveLaneCommand(() => clonedLanes, _laneIds, _rootFocusId);
    }
}
