using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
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

  /// <summary>
  /// The shadow works on a shallow workspace clone whose copy of this lane is itself a clone, so
  /// the trial resize never reaches the live lane; other lanes are shared untouched.
  /// </summary>
  protected override Command CreateShadowCommand()
  {
    WorkspaceManager workspaceClone = _resolveWorkspace().CloneShallow();
    var shadow = new ResizeBackgroundFocusCommand(() => workspaceClone, _laneId, _focusId, _newStart, _newLength);
    IdentityTrack<Lane> lanes = shadow.ResolveBackgroundLanes();
    Lane lane = lanes.Items.First(candidate => !shadow.IsOtherLane(candidate));
    lanes.Replace(lane, lane.CloneShallow());
    return shadow;
  }

  protected override void ValidateResolution()
  {
    base.ValidateResolution();
    // Both the lane and the focus in it must still resolve.
    _ = ResolveFocusesForResolution().GetById(_focusId.Value);
  }

  /// <summary>
  /// The new range must keep at least one timeline space and must not reach into another focus of
  /// the same lane.
  /// </summary>
  protected override void ValidateAdmission()
  {
    base.ValidateAdmission();
    SegmentTrack<Focus> focuses = ResolveFocusesForAdmission();
    Focus focus = focuses.GetById(_focusId.Value);
    if (_newStart < 0 || _newLength < focus.SpaceLength)
      throw new HighLevelValidateException("A background focus needs at least one timeline space.");

    int newEnd = _newStart + _newLength;
    if (focuses.Items.Any(other => !other.Id.Equals(focus.Id) && other.Start < newEnd && _newStart < other.Start + other.Length))
      throw new HighLevelValidateException("A background focus cannot be resized over another focus in its lane.");
  }

  protected override bool HasGroupWork()
  {
    Focus focus = ResolveFocusesForWorkCheck().GetById(_focusId.Value);
    return focus.Start != _newStart || focus.Length != _newLength;
  }

  /// <summary>
  /// The background timestamps and the lane grow first when the new end lies past them. A shrink
  /// resizes before moving and a growth moves before resizing, so the focus never overlaps
  /// anything outside its old and new ranges on the way.
  /// </summary>
  protected override void PopulateCommands()
  {
    WorkspaceManager workspace = _resolveWorkspace();
    Lane lane = ResolveLane();
    Focus focus = ResolveFocusesForPopulation().GetById(_focusId.Value);
    int newEnd = _newStart + _newLength;

    AddCommand(new EnsureBackgroundTimestampExtentCommand(workspace, Math.Max(workspace.BackgroundTimelineEnd, newEnd)));
    if (lane.Length < newEnd)
      AddCommand(new IdentityResizeCommand<Lane>(ResolveBackgroundLanes, lane.Id.Value, newEnd));

    var resize = new SegmentResizeCommand<Focus>(ResolveFocusesForPopulation, _focusId.Value, _newLength, null);
    var move = new SegmentMoveCommand<Focus>(ResolveFocusesForPopulation, [_focusId.Value], _newStart, null);
    bool shrinks = _newLength < focus.Length;
    if (shrinks)
      AddCommand(resize);
    if (_newStart != focus.Start)
      AddCommand(move);
    if (!shrinks && _newLength != focus.Length)
      AddCommand(resize);
  }
}
