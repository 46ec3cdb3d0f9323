/*
 * Re-points the target end of a focus connector onto another focus and records where on that focus
 * it merges. The public constructor keeps only ids and a workspace resolver, so every step finds
 * the connector and its focuses again by id. The shadow copy swaps that resolver for a shallow
 * workspace clone in which the source, old target and new target focuses and the connector are
 * isolated. Admission rejects self-links, background targets, duplicate links and merge points
 * outside the target. It then compares graph validation issues before and after the edit. The
 * child commands move the connector between Incoming stacks, change its target id and set its
 * merge offset.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.VisualCore.Graph;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public sealed class MoveFocusConnectEndpointCommand : GroupCommand
{
    private readonly FocusConnectId _connectId;
    private readonly int _mergeIndex;
    /// <summary>
    /// Called again by each step and child command, so the same code runs against the live
    /// workspace or, in the shadow copy, against its clone.
    /// </summary>
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly FocusId _targetFocusId;

    public MoveFocusConnectEndpointCommand(
        WorkspaceManager workspace,
        FocusConnect connect,
        Managers.Focus targetFocus,
        int mergeIndex
    )
        : this(() => workspace, connect.Id, targetFocus.Id, mergeIndex) { }

    private MoveFocusConnectEndpointCommand(
        Func<WorkspaceManager> resolveWorkspace,
        FocusConnectId connectId,
        FocusId targetFocusId,
        int mergeIndex
    )
    {
        _resolveWorkspace = resolveWorkspace;
        _connectId = connectId;
        _targetFocusId = targetFocusId;
        _mergeIndex = mergeIndex;
    }

    protected override Command CreateShadowCommand()
    {
        var workspace = _resolveWorkspace();
        var connection = ResolveConnection(workspace);
        // The connector's two current ends and the new target are the focuses whose state changes,
        // so only these are isolated in the clone.
        var staleIds = new HashSet<FocusId>([connection.FromId, connection.ToId, _targetFocusId]);
        var workspaceClone = workspace.CloneShallowWithFocusesIsolated(staleIds, [_connectId]);
        return new MoveFocusConnectEndpointCommand(
            () => workspaceClone,
            _connectId,
            _targetFocusId,
            _mergeIndex
        );
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var workspace = _resolveWorkspace();
        var connection = ResolveConnection(workspace);
        ResolveFocus(workspace, connection.FromId);
        ResolveFocus(workspace, _targetFocusId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var workspace = _resolveWorkspace();
        var connection = ResolveConnection(workspace);
        var source = ResolveFocus(workspace, connection.FromId);
        var target = ResolveFocus(workspace, _targetFocusId);

        if (target.Id.Equals(source.Id))
        {
            throw new HighLevelValidateException("A focus cannot connect to itself.");
        }

        if (workspace.IsBackgroundFocus(target.Id))
        {
            throw new HighLevelValidateException(
                "Background focuses cannot be connected. They live outside the story graph."
            );
        }

        // This check is skipped when the target is the connector's current end, so moving only the
        // merge point on the same focus passes; otherwise any other outgoing connector of the
        // source that already reaches the target rejects the move.
        if (
            !target.Id.Equals(connection.ToId)
            && source.Outgoing.Items.Any(other =>
                !other.Id.Equals(connection.Id) && other.ToId.Equals(target.Id)
            )
        )
        {
            throw new HighLevelValidateException("These focuses are already connected.");
        }

        // The range is half-open: for a target with Start 40 and Length 10, merge indexes 40
        // through 49 pass and 50 fails.
        if (_mergeIndex < target.Start || _mergeIndex >= target.Start + target.Length)
        {
            throw new HighLevelValidateException(
                "The merge point must lie inside the target focus."
            );
        }

        ValidateGraphSurvives(workspace, connection);
    }

    private void ValidateGraphSurvives(WorkspaceManager workspace, FocusConnect connection)
    {
        var graph = workspace.CaptureFocusGraph();
        var target = ResolveFocus(workspace, _targetFocusId);
        // Issues already present in the unchanged graph form the baseline, so only problems this
        // move would add block it.
        var baseline = RootedFocusGraphValidator.Validate(graph).Issues;
        var mutatedGraph = new RootedFocusGraph(
            graph.RootFocusId,
            graph.TimelineEnd,
            graph.Nodes,
            graph.Edges.Select(edge =>
            {
                // Only the edge carrying this connector's id is re-pointed; nodes and all other
                // edges stay as captured.
                return edge.ConnectionId == connection.Id.Value ? edge with { ToId = target.Id.Value }
                    : edge;
            })
        );

        var candidate = RootedFocusGraphValidator.Validate(mutatedGraph).Issues;
        // This is a set difference by issue equality: with baseline {A} and candidate {A, B}, only
        // B is reported.
        var introduced = candidate.Except(baseline).ToList();
        if (introduced.Count == 0)
        {
            return;
        }

        // The lookup maps a focus guid to that focus's Concept and yields null when FindFocus
        // finds no focus.
        var violations = FocusGraphIssueDescriber.Describe(
            introduced,
            focusId => workspace.FindFocus(FocusId.FromGuid(focusId))?.Concept
        );

        throw new HighLevelValidateException($"Moving this endpoint: {violations}");
    }

    private FocusConnect ResolveConnection(WorkspaceManager workspace)
    {
        return workspace.FindConnect(_connectId)
            ?? throw new HighLevelValidateException(
                "The connector was not found in the workspace."
            );
    }

    private static Managers.Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId)
    {
        return workspace.FindFocus(focusId)
            ?? throw new HighLevelValidateException("The focus was not found in the workspace.");
    }

    /// <summary>
    /// A connector re-pointed onto another focus leaves the old end's Incoming stack and joins the
    /// new one's before its own target id changes; the merge index is stored as an offset local to
    /// the target.
    /// </summary>
    protected override void PopulateCommands()
    {
        var workspace = _resolveWorkspace();
        var connection = ResolveConnection(workspace);
        var oldTargetId = connection.ToId;
        var target = ResolveFocus(workspace, _targetFocusId);

        // When the target is unchanged, the Incoming stacks and the target id are left alone and
        // only the merge offset is rewritten.
        if (!oldTargetId.Equals(_targetFocusId))
        {
            // The stack changes are queued before the target id change, and each resolver lambda
            // runs when its child executes, against whichever workspace this command resolves.
            AddCommand(new IdentityRemoveCommand<FocusConnect>(
                () => ResolveFocus(_resolveWorkspace(), oldTargetId).Incoming,
                [_connectId.Value]));
            AddCommand(new IdentityAddCommand<FocusConnect>(
                () => ResolveFocus(_resolveWorkspace(), _targetFocusId).Incoming,
                [connection]));
            AddCommand(new SetFocusConnectTargetCommand(_resolveWorkspace, _connectId, _targetFocusId));
        }

        // The offset is stored relative to the target: mergeIndex 45 on a target starting at 40
        // gives offset 5, and target.Start is read here, before the children run.
        AddCommand(new SetFocusConnectMergeOffsetCommand(_resolveWorkspace, _connectId, _mergeIndex - target.Start));
    }
}
