/*
 * Merges a run of adjacent focuses in one lane into the earliest one. Eligibility is decided in
 * one rule, DescribeIneligibility, which is shared by the static IsMergeable query and the
 * command's admission check. PopulateCommands then queues child commands that rewire connections,
 * shrink the lane and grow the survivor, and re-home the scenes. Every child command reaches the
 * workspace through the stored resolver. That lets CreateShadowCommand rebind a copy of the
 * command to an isolated shallow clone without changing the merge logic.
 */
using System.Linq;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Structures.Tracks;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Merges a run of two or more adjacent focuses in one lane back into one. The
/// survivor — the earliest focus of the run — absorbs the rest: their scenes move onto
/// it, the run's outgoing connections move to it, and the lane loses every segment but
/// the survivor's.
/// </summary>
public sealed class MergeFocusesCommand : GroupCommand
{
    /// <summary>
    /// Ids of every focus after the earliest one, in ascending Start order, because Dissolved sorts
    /// before skipping the first.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<FocusId> _dissolvedFocuses;
    private readonly FocusId _survivorId;
    /// <summary>
    /// The workspace is reached through a delegate rather than held directly, so a shadow copy can
    /// point the same logic at a cloned workspace.
    /// </summary>
    private readonly System.Func<WorkspaceManager> _resolveWorkspace;

    /// <summary>
    /// Survivor throws on an empty list. A single focus yields an empty dissolved list, and
    /// admission later rejects it because the chain has fewer than two focuses.
    /// </summary>
    public MergeFocusesCommand(WorkspaceManager workspace, System.Collections.Generic.IReadOnlyList<Focus> focuses)
        : this(
            () => workspace,
            Survivor(focuses).Id,
            Dissolved(focuses))
    {
    }

    private MergeFocusesCommand(
        System.Func<WorkspaceManager> resolveWorkspace,
        FocusId survivorId,
        System.Collections.Generic.IReadOnlyList<FocusId> dissolvedFocuses)
    {
        _resolveWorkspace = resolveWorkspace;
        _survivorId = survivorId;
        _dissolvedFocuses = dissolvedFocuses;
    }

    /// <summary>The merged focus's identity — the survivor's.</summary>
    public FocusId MergedFocusId => _survivorId;

    /// <summary>
    /// Whether the listed focuses form a mergeable run — they exist, share a lane, run
    /// sequentially with no gaps, connect only within the run, and the run has no
    /// external branch joining it mid-run. Says nothing about which focus is selected.
    /// </summary>
    public static bool IsMergeable(WorkspaceManager workspace, System.Collections.Generic.IReadOnlyList<FocusId> focusIds)
    {
        System.ArgumentNullException.ThrowIfNull(workspace);
        System.ArgumentNullException.ThrowIfNull(focusIds);

        // An unknown id makes the run unmergeable here instead of throwing, unlike ResolveFocus in
        // the command path.
        var resolved = new System.Collections.Generic.List<Focus>(focusIds.Count);
        foreach (var focusId in focusIds)
        {
            var found = workspace.FindFocus(focusId);
            if (found == null)
            {
                return false;
            }

            resolved.Add(found);
        }

        // Sorting by Start mirrors BuildChain, so both callers hand DescribeIneligibility the
        // chain in the same order.
        var chain = resolved.OrderBy(focus => focus.Start).ToList();
        return DescribeIneligibility(workspace, chain) == null;
    }

    protected override Command CreateShadowCommand()
    {
        var workspace = _resolveWorkspace();
        // The isolated set is the survivor, the dissolved focuses, and the targets of the last
        // focus's outgoing links. Those targets are the focuses whose incoming side changes when
        // their links are re-sourced.
        var isolated = new System.Collections.Generic.List<FocusId>
        {
            _survivorId
        };
        isolated.AddRange(_dissolvedFocuses);

        // With no dissolved focuses there is no last focus to take links from, so only the
        // survivor is isolated.
        if (_dissolvedFocuses.Count > 0)
        {
            var lastDissolved = ResolveFocus(workspace, _dissolvedFocuses[_dissolvedFocuses.Count - 1]);
            isolated.AddRange(lastDissolved.Outgoing.Items.Select(connection => connection.ToId));
        }

        var workspaceClone = workspace.CloneShallowWithFocusesIsolated(isolated);

        // Dissolved ids are re-resolved in the clone, so a missing focus throws here rather than
        // inside the shadow command.
        var cloneIds = _dissolvedFocuses
            .Select(focusId => ResolveFocus(workspaceClone, focusId).Id)
            .ToList();

        return new MergeFocusesCommand(
            () => workspaceClone,
            _survivorId,
            cloneIds);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var workspace = _resolveWorkspace();
        // Resolution only checks existence: each call throws if the focus is gone, and the
        // returned values are discarded.
        ResolveFocus(workspace, _survivorId);
        foreach (var focusId in _dissolvedFocuses)
        {
            ResolveFocus(workspace, focusId);
        }
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        var workspace = _resolveWorkspace();
        var survivor = ResolveFocus(workspace, _survivorId);
        // Throws before undo state is prepared if the survivor is missing or sits in no lane. The
        // lane itself is not kept.
        ResolveLane(workspace, survivor.Id);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var workspace = _resolveWorkspace();
        var chain = BuildChain(workspace);
        var problem = DescribeIneligibility(workspace, chain);
        if (problem != null)
        {
            throw new HighLevelValidateException(problem);
        }
    }

    private System.Collections.Generic.List<Focus> BuildChain(WorkspaceManager workspace)
    {
        var ordered = new System.Collections.Generic.List<Focus>
        {
            ResolveFocus(workspace, _survivorId)
        };
        ordered.AddRange(_dissolvedFocuses.Select(focusId => ResolveFocus(workspace, focusId)));
        // The survivor is added first, but sorting by Start decides the final order that the
        // adjacency checks rely on.
        return ordered.OrderBy(focus => focus.Start).ToList();
    }

    /// <summary>
    /// Explains why the selected chain cannot merge, or null when it can. Pure: it
    /// queries a workspace and a chain it is handed, so the command and IsMergeable
    /// apply the same eligibility rule, and nothing here leaks back into the workspace
    /// it inspects.
    /// </summary>
    private static string? DescribeIneligibility(WorkspaceManager workspace, System.Collections.Generic.IReadOnlyList<Focus> chain)
    {
        if (chain.Count < 2)
        {
            return "Select at least two focuses to merge.";
        }

        var lane = FindLane(workspace, chain[0].Id);
        if (lane == null)
        {
            return "These focuses are not in the story graph.";
        }

        // Focuses with no lane are skipped by the pattern match. Only a focus found in a different
        // lane fails this test.
        if (chain.Any(focus => FindLane(workspace, focus.Id) is Lane other && !other.Id.Equals(lane.Id)))
        {
            return "Only focuses in the same lane can be merged.";
        }

        for (var i = 0; i < chain.Count - 1; i++)
        {
            var current = chain[i];
            var next = chain[i + 1];

            // Each focus must end exactly where the next begins. For example, Start 0 with Length
            // 4 must be followed by Start 4.
            if (current.Start + current.Length != next.Start)
            {
                return "The focuses must be adjacent with no gap between them.";
            }

            // Exactly one outgoing link is allowed, so a branch leaving mid-run is rejected before
            // Single() is called.
            if (current.Outgoing.Items.Count != 1)
            {
                return "Each merged focus must connect only to the next one in the run.";
            }

            var connection = current.Outgoing.Items.Single();
            if (!connection.ToId.Equals(next.Id))
            {
                return "Each merged focus must connect only to the next one in the run.";
            }

            // The link's merge index must lie after the current focus's start. An index at or
            // before Start counts as not pointing forward.
            if (workspace.MergeIndexOf(connection) <= current.Start)
            {
                return "Each merged focus must connect forward to the next one in the run.";
            }
        }

        // The loop starts at 1 because the survivor may have any incoming links, and may be the
        // story root.
        for (var i = 1; i < chain.Count; i++)
        {
            var focus = chain[i];

            if (focus.Incoming.Items.Count != 1)
            {
                return "A merged focus may not have another branch joining it midway.";
            }

            if (!focus.Incoming.Items.Single().FromId.Equals(chain[i - 1].Id))
            {
                return "A merged focus may not have another branch joining it midway.";
            }

            if (workspace.RootFocusId is { } rootFocusId && rootFocusId.Equals(focus.Id))
            {
                return "The story root can only be the earliest focus in the run.";
            }
        }

        var chainIds = chain.Select(focus => focus.Id).ToHashSet();
        // Only the last focus's outgoing links are checked here; earlier focuses were already
        // limited to a single link to their successor.
        if (chain[chain.Count - 1].Outgoing.Items.Any(connection => chainIds.Contains(connection.ToId)))
        {
            return "A focus in this run cannot connect back into the run itself.";
        }

        return null;
    }

    private static Focus Survivor(System.Collections.Generic.IReadOnlyList<Focus> focuses)
    {
        System.ArgumentNullException.ThrowIfNull(focuses);
        if (focuses.Count == 0)
        {
            throw new HighLevelValidateException("Select at least two focuses to merge.");
        }

        // The survivor is picked by earliest Start, matching the focus that Dissolved skips.
        return focuses.OrderBy(focus => focus.Start).First();
    }

    private static System.Collections.Generic.IReadOnlyList<FocusId> Dissolved(System.Collections.Generic.IReadOnlyList<Focus> focuses)
    {
        System.ArgumentNullException.ThrowIfNull(focuses);
        return focuses.OrderBy(focus => focus.Start).Skip(1).Select(focus => focus.Id).ToList();
    }

    private static Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId)
    {
        return workspace.FindFocus(focusId)
            ?? throw new HighLevelValidateException("The focus is not in the workspace.");
    }

    private static Lane ResolveLane(WorkspaceManager workspace, FocusId focusId)
    {
        return FindLane(workspace, focusId)
            ?? throw new HighLevelValidateException("The focus has no lane.");
    }

    private static Lane? FindLane(WorkspaceManager workspace, FocusId focusId)
    {
        // Returns the first lane whose focus segments contain the id, or null when no lane holds
        // it.
        return workspace.Lanes.Items.FirstOrDefault(lane => lane.Focuses.Contains(focusId.Value));
    }

    /// <summary>
    /// The survivor drops its link into the run and takes over the last focus's outgoing links;
    /// the dissolved focuses then leave the lane, the survivor grows over their range and their
    /// scenes are placed on it at the same world positions. A dissolved focus keeps its own scene
    /// and link stacks, so undo puts it back whole.
    /// </summary>
    protected override void PopulateCommands()
    {
        // The scene copies and lengths below are computed from the current state before any child
        // command runs. The child commands resolve the workspace again when they execute.
        var workspace = _resolveWorkspace();
        var chain = BuildChain(workspace);
        var survivor = ResolveFocus(workspace, _survivorId);
        var last = chain[chain.Count - 1];
        var laneId = ResolveLane(workspace, survivor.Id).Id;
        // The merged length spans from the survivor's start to the last focus's end. For example,
        // a survivor at 10 and a last focus at 20 with Length 5 give 25 - 10 = 15.
        var mergedLength = last.Start + last.Length - survivor.Start;
        // Scene starts are converted from dissolved-focus offsets to survivor offsets. For
        // example, a scene at 3 in a focus starting at 20 lands at 3 + 20 - 10 = 13 on a survivor
        // starting at 10.
        var movedScenes = chain
            .Where(focus => !focus.Id.Equals(survivor.Id))
            .SelectMany(focus => focus.Scenes.Items
                .Select(scene => scene.CloneShallow().WithStart(scene.Start + focus.Start - survivor.Start)))
            .ToList();

        // Eligibility leaves the survivor exactly one outgoing link, the one into the second
        // focus. Removing it keeps the survivor from linking into a focus that is being dissolved.
        var innerLinkIds = survivor.Outgoing.Items.Select(connection => connection.Id.Value).ToList();
        AddCommand(new IdentityRemoveCommand<FocusConnect>(
            () => ResolveFocus(_resolveWorkspace(), _survivorId).Outgoing,
            innerLinkIds));

        var outgoing = last.Outgoing.Items.ToList();
        if (outgoing.Count > 0)
        {
            AddCommand(new IdentityAddCommand<FocusConnect>(
                () => ResolveFocus(_resolveWorkspace(), _survivorId).Outgoing,
                outgoing));
            // The links are added to the survivor's stack, and their recorded source is also
            // switched to the survivor. This keeps both ends consistent.
            foreach (var connection in outgoing)
            {
                AddCommand(new SetFocusConnectSourceCommand(_resolveWorkspace, connection.Id, _survivorId));
            }
        }

        // The dissolved segments are removed before the resize, so the range the survivor grows
        // into is already empty.
        AddCommand(new SegmentRemoveCommand<Focus>(
            () => _resolveWorkspace().Lanes.GetById(laneId.Value).Focuses,
            _dissolvedFocuses.Select(focusId => focusId.Value).ToList()));
        AddCommand(new SegmentResizeCommand<Focus>(
            () => _resolveWorkspace().Lanes.GetById(laneId.Value).Focuses,
            _survivorId.Value,
            mergedLength,
            null));
        // The add is skipped when the dissolved focuses carry no scenes.
        if (movedScenes.Count > 0)
        {
            AddCommand(new SegmentAddCommand<WorkspaceScene>(
                () => ResolveFocus(_resolveWorkspace(), _survivorId).Scenes,
                movedScenes,
                null));
        }
    }
}
