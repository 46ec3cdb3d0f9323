/*
 * Moves the source end of a focus connector by resizing the focus the connector leaves, so that
 * focus ends at a new timeline index; the connector itself is not edited. Every step finds the
 * connector and its source focus again by id through a workspace resolver. The shadow copy points
 * that resolver at a shallow clone with only the source focus isolated. Admission simulates the
 * new length on a captured focus graph and rejects the move only if that adds validation issues.
 * The single child command then resizes the focus inside the lane that holds it.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.VisualCore.Graph;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public sealed class MoveFocusConnectSourceEndpointCommand : GroupCommand
{
    private readonly FocusConnectId _connectId;
    private readonly int _newEndIndex;
    private readonly Func<WorkspaceManager> _resolveWorkspace;

    public MoveFocusConnectSourceEndpointCommand(
        WorkspaceManager workspace,
        FocusConnect connection,
        int newEndIndex
    )
        : this(() => workspace, connection.Id, newEndIndex) { }

    private MoveFocusConnectSourceEndpointCommand(
        Func<WorkspaceManager> resolveWorkspace,
        FocusConnectId connectId,
        int newEndIndex
    )
    {
        _resolveWorkspace = resolveWorkspace;
        _connectId = connectId;
        _newEndIndex = newEndIndex;
    }

    protected override Command CreateShadowCommand()
    {
        var workspace = _resolveWorkspace();
        var connection = ResolveConnection(workspace);
        var workspaceClone = workspace.CloneShallowWithFocusesIsolated([connection.FromId]);
        return new MoveFocusConnectSourceEndpointCommand(
            () => workspaceClone,
            _connectId,
            _newEndIndex
        );
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var workspace = _resolveWorkspace();
        var connection = ResolveConnection(workspace);
        ResolveSource(workspace, connection);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var workspace = _resolveWorkspace();
        var connection = ResolveConnection(workspace);
        var source = ResolveSource(workspace, connection);
        // Length is measured from the focus start: Start 10 and a new end of 25 give length 15,
        // while a new end at or before Start gives zero or a negative length, which goes to the
        // validator unchanged.
        var newLength = _newEndIndex - source.Start;
        var graph = workspace.CaptureFocusGraph();
        var baseline = RootedFocusGraphValidator.Validate(graph).Issues;
        // Only the source node's Length is replaced; the edges stay as captured.
        var mutatedGraph = new RootedFocusGraph(
            graph.RootFocusId,
            graph.TimelineEnd,
            graph.Nodes.Select(node =>
                node.Id == source.Id.Value ? node with { Length = newLength } : node
            ),
            graph.Edges
        );

        var candidate = RootedFocusGraphValidator.Validate(mutatedGraph).Issues;
        // Pre-existing issues are subtracted, so only problems the resize would add cause a
        // rejection.
        var introduced = candidate.Except(baseline).ToList();
        if (introduced.Count == 0)
        {
            return;
        }

        var violations = FocusGraphIssueDescriber.Describe(
            introduced,
            focusId => workspace.FindFocus(FocusId.FromGuid(focusId))?.Concept
        );

        throw new HighLevelValidateException($"Moving this source endpoint: {violations}");
    }

    protected override void PopulateCommands()
    {
        var workspace = _resolveWorkspace();
        var connection = ResolveConnection(workspace);
        var source = ResolveSource(workspace, connection);
        // The first lane whose focus list contains the source's id is used; a source that sits in
        // no lane fails here, during population.
        var laneId =
            workspace
                .Lanes.Items.FirstOrDefault(lane => lane.Focuses.Contains(source.Id.Value))
                ?.Id
            ?? throw new HighLevelValidateException("The source focus has no lane.");

        AddCommand(
            new SegmentResizeCommand<Managers.Focus>(
                () => _resolveWorkspace().Lanes.GetById(laneId.Value).Focuses,
                source.Id.Value,
                _newEndIndex - source.Start
            )
        );
    }

    private FocusConnect ResolveConnection(WorkspaceManager workspace)
    {
        return workspace.FindConnect(_connectId)
            ?? throw new HighLevelValidateException(
                "The connector was not found in the workspace."
            );
    }

    private static Managers.Focus ResolveSource(
        WorkspaceManager workspace,
        FocusConnect connection
    )
    {
        var source = workspace.FindFocus(connection.FromId);
        if (source is null)
        {
            throw new HighLevelValidateException(
                "The source focus was not found in the workspace."
            );
        }

        // This rejects a connector whose recorded FromId points at a focus that does not list it
        // among its Outgoing connectors.
        if (!source.Outgoing.Contains(connection.Id.Value))
        {
            throw new HighLevelValidateException(
                "The connector does not leave its expected source focus."
            );
        }

        return source;
    }
}
