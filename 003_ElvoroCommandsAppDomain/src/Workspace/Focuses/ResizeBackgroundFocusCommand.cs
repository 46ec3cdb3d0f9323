using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Changes the start and length of a focus on a background lane. The lane is looked up once, at
/// construction, so later steps keep working on that same lane.
/// </summary>
public sealed class ResizeBackgroundFocusCommand : GroupCommand
{
  private readonly FocusId _focusId;
  private readonly LaneId? _laneId;
  private readonly int _newLength;
  private readonly int _newStart;
  private readonly Func<WorkspaceManager> _resolveWorkspace;

  /// <summary>
  /// The lane id is null when the focus sits on no background lane; ResolveLane then fails on the
  /// null-forgiving access.
  /// </summary>
  public ResizeBackgroundFocusCommand(WorkspaceManager workspace, Focus focus, int newStart, int newLength) : this(() => workspace, workspace.FindBackgroundLaneOf(focus.Id)?.Id, focus.Id, newStart, newLength) { }

  private ResizeBackgroundFocusCommand(Func<WorkspaceManager> resolveWorkspace, LaneId? laneId, FocusId focusId, int newStart, int newLength)
  {
    _resolveWorkspace = resolveWorkspace;
    _laneId = laneId;
    _focusId = focusId;
    _newStart = newStart;
    _newLength = newLength;
  }

  /// <summary>
  /// Resolves afresh on each call, so a shadow copy with its own workspace finds its own lane
  /// object.
  /// </summary>
  private Lane ResolveLane() => _resolveWorkspace().BackgroundLanes.GetById(_laneId!.Value.Value);

  private bool IsOtherLane(Lane lane) => lane.Id != _laneId;

  private IdentityTrack<Lane> ResolveBackgroundLanes() => _resolveWorkspace().BackgroundLanes;

  private SegmentTrack<Focus> ResolveFocusesForResolution() => ResolveLane().Focuses;

  private SegmentTrack<Focus> ResolveFocusesForAdmission() => ResolveLane().Focuses;

  private SegmentTrack<Focus> ResolveFocusesForWorkCheck() => ResolveLane().Focuses;

  private SegmentTrack<Focus> ResolveFocusesForPopulation() => ResolveLane().Focuses;

  private SegmentTrack<Focus> ResolveFocusesForShadow() => ResolveLane().Focuses;
}
