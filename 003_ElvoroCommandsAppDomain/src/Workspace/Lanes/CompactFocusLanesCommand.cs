/*
 * Repacks the focuses of either the story or background lanes into as few lanes as
 * FocusLanePlanner.Pack allows, as one grouped command. BuildPlan records each focus's current
 * lane index and asks the planner for a target lane per focus and a lane count. HasGroupWork
 * compares that plan with the current layout, and PopulateCommands turns it into child commands.
 * The children run in order: lengthen kept lanes, lift every focus out of its lane, add each focus
 * to its planned lane, then delete lanes past the planned count. Add and remove commands find
 * their focuses through each other, so they resolve their items lazily at run time.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Graph;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Commands.AppDomain.Workspace.Lanes;

public sealed class CompactFocusLanesCommand : GroupCommand
{
  /// <summary>
  /// Called again each time it is needed, so child commands act on whatever workspace it returns
  /// when they run.
  /// </summary>
  private Func<WorkspaceManager> _resolveWorkspace;
  private readonly WorkspaceTimestampArea _area;

  public CompactFocusLanesCommand(Func<WorkspaceManager> resolveWorkspace, WorkspaceTimestampArea area = WorkspaceTimestampArea.Story)
  {
    _resolveWorkspace = resolveWorkspace;
    _area = area;
  }

  public CompactFocusLanesCommand(WorkspaceManager workspace, WorkspaceTimestampArea area = WorkspaceTimestampArea.Story)
    : this(() => workspace, area)
  {
  }

  protected override Command CreateShadowCommand()
  {
    // The shadow gets a deep copy, and its lambda keeps returning that same copy, so its children
    // never touch the live workspace.
    WorkspaceManager workspaceClone = _resolveWorkspace().CloneDeep();
    return new CompactFocusLanesCommand(() => workspaceClone, _area);
  }

  protected override bool HasGroupWork()
  {
    WorkspaceManager workspace = _resolveWorkspace();
    (FocusLanePackingPlan Plan, Dictionary<Guid, int> currentLaneByFocusId) info = BuildPlan(workspace);
    var plan = info.Plan;
    var currentLaneByFocusId = info.currentLaneByFocusId;

    var lanes = ResolveLanes(workspace);
    // Example: focuses spread over 3 lanes that pack into 2 give LaneCount 2, so there is work
    // even if no focus changes lane.
    if (plan.LaneCount != lanes.Items.Count)
    {
      return true;
    }

    // A focus missing from the current map also counts as a change.
    return plan.LaneByFocusId.Any(pair => !currentLaneByFocusId.TryGetValue(pair.Key, out int laneIndex) || laneIndex != pair.Value);
  }

  protected override void PopulateCommands()
  {
    WorkspaceManager workspace = _resolveWorkspace();
    var plan = BuildPlan(workspace).Plan;
    var lanes = ResolveLanes(workspace);
    // The leading lanes are kept, so planned lane index i maps to the ith existing lane in the
    // loop below.
    List<Lane> retainedLanes = lanes.Items.Take(plan.LaneCount).ToList();
    var timelineEnd = _area == WorkspaceTimestampArea.Background
      ? workspace.BackgroundTimelineEnd
      : WorkspaceTimelineExtent.End(workspace);

    foreach (Lane lane in retainedLanes)
    {
      // Lanes are only lengthened, never shortened, to the end of the selected area's timeline.
      if (lane.Length < timelineEnd)
      {
        AddCommand(new IdentityResizeCommand<Lane>(() => ResolveLanes(_resolveWorkspace()), lane.Id.Value, timelineEnd));
      }
    }

    var addCommandByFocusId   = new Dictionary<Guid, SegmentAddCommand<Focus>>();
    var removeCommandByFocusId = new Dictionary<Guid, SegmentRemoveCommand<Focus>>();

    foreach (Lane lane in lanes.Items)
    {
      var focusIds = lane.Focuses.Items.Select(focus => focus.Id.Value).ToList();
      if (focusIds.Count == 0)
        continue;

      SegmentRemoveCommand<Focus>? selfRemoveCommand = null;
      // Declared as null first so the lambda can capture it; by the time the lambda reads it, the
      // variable has been assigned.
      selfRemoveCommand = new SegmentRemoveCommand<Focus>(
        () => ResolveLanes(_resolveWorkspace()).GetById(lane.Id.Value).Focuses,
        focusIds,
        () => ResolveReAddedFocuses(focusIds, addCommandByFocusId, selfRemoveCommand!));

      AddCommand(selfRemoveCommand);
      foreach (var focusId in focusIds) removeCommandByFocusId[focusId] = selfRemoveCommand;
    }

    for (var laneIndex = 0; laneIndex < retainedLanes.Count; laneIndex++)
    {
      var focusIds = plan.LaneByFocusId
        .Where(pair => pair.Value == laneIndex)
        .Select(pair => pair.Key)
        .ToList();

      if (focusIds.Count == 0)
        continue;

      LaneId targetLaneId = retainedLanes[laneIndex].Id;
      // Focus instances come from the remove commands' RemovedItems, so these adds must come after
      // the removals above.
      var addCommand = new SegmentAddCommand<Focus>(
        () => ResolveLanes(_resolveWorkspace()).GetById(targetLaneId.Value).Focuses,
        () => ResolveMovedFocuses(focusIds, removeCommandByFocusId));

      AddCommand(addCommand);
      foreach (var focusId in focusIds) addCommandByFocusId[focusId] = addCommand;
    }

    // These are the trailing lanes past the planned count, which the remove commands above have
    // already emptied.
    var removedLaneIds = lanes.Items
      .Skip(plan.LaneCount)
      .Select(lane => lane.Id)
      .ToList();

    if (removedLaneIds.Count > 0)
    {
      Command cmd = _area == WorkspaceTimestampArea.Background
        ? new RemoveBackgroundLaneCommand(_resolveWorkspace, removedLaneIds)
        : new RemoveLaneCommand(_resolveWorkspace, removedLaneIds);
      AddCommand(cmd);
    }
  }

  /// <summary>
  /// Takes each focus from the items its source lane's remove command lifted out, then sorts them
  /// by Start.
  /// </summary>
  private static IReadOnlyList<Focus> ResolveMovedFocuses(
    IReadOnlyList<Guid> focusIds,
    IReadOnlyDictionary<Guid, SegmentRemoveCommand<Focus>> removeCommandByFocusId) =>
    focusIds
      .Select(focusId => removeCommandByFocusId[focusId]
        .RemovedItems
        .First(focus => focus.Id.Value == focusId))
      .OrderBy(focus => focus.Start)
      .ToList();

  /// <summary>
  /// Prefers the instance the add command took back on undo and otherwise uses the one this remove
  /// command lifted out.
  /// </summary>
  private static IReadOnlyList<Focus> ResolveReAddedFocuses(
    IReadOnlyList<Guid> focusIds,
    IReadOnlyDictionary<Guid, SegmentAddCommand<Focus>> addCommandByFocusId,
    SegmentRemoveCommand<Focus> ownRemoveCommand) =>
    focusIds
      .Select(focusId =>
        addCommandByFocusId[focusId].RemovedOnUndo.FirstOrDefault(focus => focus.Id.Value == focusId)
        ?? ownRemoveCommand.RemovedItems.First(focus => focus.Id.Value == focusId))
      .OrderBy(focus => focus.Start)
      .ToList();

  private (FocusLanePackingPlan Plan, Dictionary<Guid, int> currentLaneByFocusId) BuildPlan(WorkspaceManager workspace)
  {
    var intervals = new List<FocusLaneInterval>();
    var currentLaneByFocusId = new Dictionary<Guid, int>();
    var lanes = ResolveLanes(workspace);

    for (int laneIndex = 0; laneIndex < lanes.Items.Count; laneIndex++)
    {
      foreach (Focus focus in lanes.Items[laneIndex].Focuses.Items)
      {
        intervals.Add(new FocusLaneInterval(focus.Id.Value, focus.Start, focus.Length, laneIndex));
        // Add throws if the same focus id appears in two lanes.
        currentLaneByFocusId.Add(focus.Id.Value, laneIndex);
      }
    }

    // The first lane's SpaceLength sets the gap used for packing, and 16 is used when there are no
    // lanes.
    int minLaneBuffer = lanes.Items.Count > 0 ? lanes.Items[0].SpaceLength : 16;
    var plan = FocusLanePlanner.Pack(intervals, minLaneBuffer);
    return (plan, currentLaneByFocusId);
  }

  /// <summary>
  /// The area chosen at construction selects which lane track every step reads and changes.
  /// </summary>
  private IdentityTrack<Lane> ResolveLanes(WorkspaceManager workspace)
    => _area == WorkspaceTimestampArea.Background ? workspace.BackgroundLanes : workspace.Lanes;
}
