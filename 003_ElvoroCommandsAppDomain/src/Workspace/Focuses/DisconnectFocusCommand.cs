using System;
using System.Collections.Immutable;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Graph;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.VisualCore.Graph;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Removes a connect symmetrically.
/// When the connect is the last outgoing connect of the source focus, the source is
/// expanded so its graph end reaches the workspace TimelineEnd. The source step uses a
/// manual-fallback policy: preserve the current lane only when its active suffix is clear,
/// otherwise move to an existing free lane or create a new lane.
/// </summary>
public sealed class DisconnectFocusCommand : GroupCommand
{
    private readonly FocusConnectId _connectId;
    private readonly FocusId _fromFocusId;
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly FocusId _toFocusId;

    public DisconnectFocusCommand(WorkspaceManager workspace, FocusConnect connect)
        : this(
            () => workspace,
            connect.Id,
            connect.FromId,
            connect.ToId)
    {
    }

    private DisconnectFocusCommand(
        Func<WorkspaceManager> resolveWorkspace,
        FocusConnectId connectId,
        FocusId fromFocusId,
        FocusId toFocusId)
    {
        _resolveWorkspace = resolveWorkspace;
        _connectId = connectId;
        _fromFocusId = fromFocusId;
        _toFocusId = toFocusId;
    }

    protected override Command CreateShadowCommand()
    {
        // The clone is taken when the shadow is created, so the shadow's validation and execution
        // run against a snapshot that later edits to the live workspace do not reach.
        var workspaceClone = _resolveWorkspace().CloneDeep();
        return new DisconnectFocusCommand(() => workspaceClone, _connectId, _fromFocusId, _toFocusId);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        var workspace = _resolveWorkspace();
        // Both endpoints are resolved here only to fail early, before undo state is kept, if
        // either focus has left the workspace.
        ResolveFocus(workspace, _fromFocusId);
        ResolveFocus(workspace, _toFocusId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var workspace = _resolveWorkspace();

        var source = ResolveFocus(workspace, _fromFocusId);

        var timelineEnd = workspace.TimelineEnd;
        // With exactly one outgoing connect, removing it leaves the source with none, which is the
        // only case where it is stretched to the timeline end; zero or several siblings leave its
        // length alone.
        var siblingCount = source.Outgoing.Items.Count;
        var isLastConnect = siblingCount == 1;

        // Only expand if this is the last outgoing connect of the source.
        var expandedSourceLength = isLastConnect
            ? (int?)(timelineEnd - source.Start)
            : null;

        // The scratch graph is built from this same capture, so both validations see identical
        // nodes apart from the removed edge and the stretched source.
        var graph = workspace.CaptureFocusGraph();

        // Validate the current graph.
        ImmutableArray<FocusGraphValidationIssue> currentIssues =
            RootedFocusGraphValidator.Validate(graph).Issues;

        // Validate the scratch graph
        var scratchGraph = new RootedFocusGraph(
            graph.RootFocusId,
            graph.TimelineEnd,
            graph.Nodes.Select(node =>
                    node.Id == source.Id.Value && expandedSourceLength.HasValue
                        ? node with { Length = expandedSourceLength.Value }
                        : node),
            graph.Edges.Where(edge =>
                !(edge.FromId == _fromFocusId.Value && edge.ToId == _toFocusId.Value))
        );

        ImmutableArray<FocusGraphValidationIssue> scratchIssues =
            RootedFocusGraphValidator.Validate(scratchGraph).Issues;

        // Compare the post modified issues against the pre modified issues.
        var newIssues = scratchIssues.Except(currentIssues).ToList();
        // An empty difference admits the command without building a description.
        if (newIssues.Count == 0)
        {
            return;
        }
        
        // Describe the new issues found.
        var describe =
            FocusGraphIssueDescriber.Describe(
                newIssues,
                focusId => workspace
                    .FindFocus(FocusId.FromGuid(focusId))?
                    .Concept);
        
        // The message names the focuses involved by concept, and an id with no matching focus
        // contributes null to the description.
        throw new HighLevelValidateException($"Disconnecting this connection: {describe}");
    }

    private LaneId RelocateSourceIfLaneIsBlocked(
        WorkspaceManager workspace,
        Focus source,
        int timelineEnd)
    {
        // Locate the lane that currently hosts the source focus.
        var laneEntry = workspace.Lanes.Items
            .Select((lane, index) => (lane, index))
            .FirstOrDefault(pair => pair.lane.Focuses.Contains(source.Id.Value));

        if (laneEntry.lane is null)
        {
            throw new HighLevelValidateException("The source focus has no lane.");
        }

        // Intervals are baked once and shared by both lane searches below, so the current lane and
        // the alternatives are judged against the same occupancy.
        var intervals = SiblingLanePlacement.BakeLaneIntervals(
            workspace,
            0);

        // Passing ignoreItemId keeps the source from counting as an obstacle to its own suffix on
        // the lane it already occupies.
        var currentLaneCanHost = FocusLanePlanner.FindPreferredLanesForSuffix(
            intervals,
            new[] { laneEntry.index },
            source.Start,
            timelineEnd,
            minimumSubsequenceLength: 1,
            minLaneBuffer: 16,
            ignoreItemId: source.Id.Value).Count > 0;

        if (currentLaneCanHost)
        {
            return laneEntry.lane.Id;
        }

        // Preferred move: another existing lane that can host the suffix.
        var searchOrder = Enumerable.Concat(
            Enumerable.Reverse(Enumerable.Range(0, laneEntry.index)),
            Enumerable.Range(
                laneEntry.index + 1,
                workspace.Lanes.Items.Count - laneEntry.index - 1)).ToList();

        var preferred = FocusLanePlanner.FindPreferredLanesForSuffix(
            intervals,
            searchOrder,
            source.Start,
            timelineEnd,
            minimumSubsequenceLength: 1,
            minLaneBuffer: 16,
            ignoreItemId: source.Id.Value);

        if (preferred.Count > 0)
        {
            var movedLane = workspace.Lanes.Items[preferred[0]];
            AddCommand(new MoveFocusCommand(
                workspace,
                laneEntry.lane,
                movedLane,
                [source],
                source.Start));
            return movedLane.Id;
        }

        // Final fallback: create a new lane for the source.
        var newLane = new Lane(timelineEnd);
        AddCommand(new AddLaneCommand(
            _resolveWorkspace,
            [newLane],
            laneEntry.index));
        AddCommand(new MoveFocusCommand(
            workspace,
            laneEntry.lane,
            newLane,
            [source],
            source.Start));
        return newLane.Id;
    }

    private static Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId)
    {
        return workspace.FindFocus(focusId)
               ?? throw new HighLevelValidateException("The focus was not found in the workspace.");
    }

    /// <summary>
    /// The connect leaves both endpoint stacks. When it was the source's last outgoing connect,
    /// the source then has to reach the timeline end: it stays in its lane when the suffix there
    /// is free, or moves to a free lane first, and is then expanded into the free space after it.
    /// </summary>
    protected override void PopulateCommands()
    {
        var workspace = _resolveWorkspace();
        var source = ResolveFocus(workspace, _fromFocusId);
        var isLastConnect = source.Outgoing.Items.Count == 1;

        AddCommand(new IdentityRemoveCommand<FocusConnect>(
            () => ResolveFocus(_resolveWorkspace(), _fromFocusId).Outgoing,
            [_connectId.Value]));
        AddCommand(new IdentityRemoveCommand<FocusConnect>(
            () => ResolveFocus(_resolveWorkspace(), _toFocusId).Incoming,
            [_connectId.Value]));

        if (!isLastConnect)
        {
            return;
        }

        var laneId = RelocateSourceIfLaneIsBlocked(workspace, source, workspace.TimelineEnd);
        AddCommand(new AutoExpandFocusCommand(
            () => _resolveWorkspace().Lanes.GetById(laneId.Value),
            _fromFocusId));
    }
}
