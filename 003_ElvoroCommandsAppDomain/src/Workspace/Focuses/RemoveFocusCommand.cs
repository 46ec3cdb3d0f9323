/*
 * Removes a set of focuses from one lane as a single grouped command. Every lane, workspace and
 * focus lookup goes through resolver delegates, so a shadow copy can rebind them to cloned data.
 * Built with a workspace, admission also refuses the root focus and any removal that would add new
 * focus-graph issues. The child commands then detach connects to surviving focuses, remove the
 * segments, and auto-expand each surviving predecessor, in that order.
 */
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.VisualCore.Graph;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses
{
    public class RemoveFocusCommand : GroupCommand
    {
        /// <summary>
        /// Raw Guid values of the focuses to remove; both public constructors convert their inputs
        /// to this list up front.
        /// </summary>
        private readonly IReadOnlyList<Guid> _focusIds;
        private readonly Func<Lane> _resolveLane;
        /// <summary>
        /// Null when built from a lane resolver alone; that mode skips the root check, the graph
        /// validation and the connect cleanup.
        /// </summary>
        private readonly Func<WorkspaceManager>? _resolveWorkspace;

        public RemoveFocusCommand(Func<Lane> resolveLane, IReadOnlyList<FocusId> focusIds)
            : this(null, resolveLane, focusIds.Select(id => id.Value).ToList())
        {
        }

        /// <summary>
        /// The lane is looked up by id in the workspace on every call rather than held, so the
        /// resolvers stay tied to whatever workspace the first delegate returns.
        /// </summary>
        public RemoveFocusCommand(WorkspaceManager workspace, Lane lane, IReadOnlyList<Focus> focuses)
            : this(
                () => workspace,
                () => workspace.Lanes.GetById(lane.Id.Value),
                focuses.Select(f => f.Id.Value).ToList()
            )
        {
        }

        private RemoveFocusCommand(
            Func<WorkspaceManager>? resolveWorkspace,
            Func<Lane> resolveLane,
            IReadOnlyList<Guid> focusIds)
        {
            _resolveWorkspace = resolveWorkspace;
            _resolveLane = resolveLane;
            _focusIds = focusIds;
        }

        protected override Command CreateShadowCommand()
        {
            // Without a workspace only the lane is cloned, shallowly; with one, the whole
            // workspace is deep-cloned and the lane is found again in the clone by the id read
            // here.
            if (_resolveWorkspace == null)
            {
                var laneClone = _resolveLane().CloneShallow();
                return new RemoveFocusCommand(null, () => laneClone, _focusIds);
            }

            var laneId = _resolveLane().Id;
            var workspaceClone = _resolveWorkspace().CloneDeep();

            return new RemoveFocusCommand(
                () => workspaceClone,
                () => workspaceClone.Lanes.GetById(laneId.Value),
                _focusIds
            );
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            // Invokes the lane resolver once and discards the result.
            _resolveLane();
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();

            var track = _resolveLane().Focuses;
            var resolved = _focusIds.Select(track.GetById).ToList();

            // A focus that still holds scenes is refused outright; its scenes are never removed by
            // this command.
            if (resolved.Any(focus => focus.Scenes.Items.Count > 0))
            {
                throw new HighLevelValidateException("Cannot remove a focus that still holds scenes; remove or move them first.");
            }

            if (_resolveWorkspace == null)
            {
                return;
            }

            var workspace = _resolveWorkspace();
            var removedIds = _focusIds.ToHashSet();

            if (workspace.RootFocusId is { } rootId && removedIds.Contains(rootId.Value))
            {
                throw new HighLevelValidateException("The story's starting focus cannot be removed.");
            }

            // Graph issues are compared before and after the simulated removal, so only issues the
            // removal itself introduces fail admission, while issues already present are
            // tolerated.
            var lengthOverrides = SimulateNeighborAutoExpand(removedIds);
            var graph = workspace.CaptureFocusGraph();
            var before = RootedFocusGraphValidator.Validate(graph).Issues;
            var after = RootedFocusGraphValidator.Validate(SimulateRemoval(graph, removedIds, lengthOverrides)).Issues;
            var introduced = after.Except(before).ToList();

            if (introduced.Count > 0)
            {
                // Focus ids in the message are shown by their Concept when the focus can be found
                // in the workspace.
                var message = FocusGraphIssueDescriber.Describe(
                    introduced,
                    focusId => workspace.FindFocus(FocusId.FromGuid(focusId))?.Concept
                );

                throw new HighLevelValidateException($"Removing these focuses: {message}");
            }
        }

        protected override void PopulateCommands()
        {
            var track = _resolveLane().Focuses;
            var focuses = _focusIds.Select(track.GetById).ToList();
            // Computed before any child command runs, because GetPrevious needs the removed
            // focuses still on the track; predecessors that are themselves being removed are
            // dropped.
            var survivingPrevious = focuses
                .Select(track.GetPrevious)
                .OfType<Focus>()
                .Where(prev => !_focusIds.Contains(prev.Id.Value))
                .Distinct()
                .ToList();

            if (_resolveWorkspace != null)
            {
                // Connect cleanup is queued before the segment removal, and it runs only when a
                // workspace resolver exists.
                PopulateWorkspaceCleanup(focuses);
            }

            AddCommand(new SegmentRemoveCommand<Focus>(() => _resolveLane().Focuses, _focusIds));

            foreach (var previous in survivingPrevious)
            {
                AddCommand(new Utils.AutoExpandFocusCommand(_resolveLane, previous.Id));
            }
        }

        private void PopulateWorkspaceCleanup(IReadOnlyList<Focus> focuses)
        {
            var resolveWorkspace = _resolveWorkspace!;
            var removedIds = _focusIds.ToHashSet();

            foreach (var focus in focuses)
            {
                // Only connects whose target survives are removed, and from the target's Incoming
                // list; connects between two removed focuses are left alone.
                foreach (var connect in focus.Outgoing.Items.Where(c => !removedIds.Contains(c.ToId.Value)))
                {
                    var targetId = connect.ToId;
                    AddCommand(new IdentityRemoveCommand<FocusConnect>(
                        () => ResolveFocus(resolveWorkspace(), targetId).Incoming,
                        new[] { connect.Id.Value }
                    ));
                }

                // Likewise, each incoming connect from a surviving source is removed from that
                // source's Outgoing list.
                foreach (var connect in focus.Incoming.Items.Where(c => !removedIds.Contains(c.FromId.Value)))
                {
                    var sourceId = connect.FromId;
                    AddCommand(new IdentityRemoveCommand<FocusConnect>(
                        () => ResolveFocus(resolveWorkspace(), sourceId).Outgoing,
                        new[] { connect.Id.Value }
                    ));
                }
            }
        }

        private static RootedFocusGraph SimulateRemoval(
            RootedFocusGraph graph,
            IReadOnlySet<Guid> excludedIds,
            IReadOnlyDictionary<Guid, int> lengthOverrides)
        {
            var nodes = graph.Nodes
                .Where(node => !excludedIds.Contains(node.Id))
                .Select(node => lengthOverrides.TryGetValue(node.Id, out var length) ? node with { Length = length } : node);
            var edges = graph.Edges.Where(edge => !excludedIds.Contains(edge.FromId) && !excludedIds.Contains(edge.ToId));
            // The root id becomes null if it is among the excluded ids; the timeline end is kept
            // unchanged.
            var rootId = graph.RootFocusId is { } root && excludedIds.Contains(root) ? null : graph.RootFocusId;

            return new RootedFocusGraph(rootId, graph.TimelineEnd, nodes, edges);
        }

        private IReadOnlyDictionary<Guid, int> SimulateNeighborAutoExpand(IReadOnlySet<Guid> removedIds)
        {
            var lane = _resolveLane();
            var track = lane.Focuses;
            var overrides = new Dictionary<Guid, int>();

            foreach (var previous in _focusIds
                .Select(id => track.GetPrevious(track.GetById(id)))
                .OfType<Focus>()
                .Where(prev => !removedIds.Contains(prev.Id.Value))
                .DistinctBy(prev => prev.Id))
            {
                // A predecessor that still has an outgoing connect to a surviving focus gets no
                // override and keeps its length in the simulation.
                if (previous.Outgoing.Items.Count(c => !removedIds.Contains(c.ToId.Value)) > 0)
                {
                    continue;
                }

                var neighborEnd = previous.Start + previous.Length;
                // The new end is the start of the nearest surviving focus at or after this focus's
                // end, or the lane length if there is none. Example: Start 10 and Length 5 give an
                // end of 15; with the next surviving focus at 30 the override is 5 + 15 = 20; with
                // none and a lane length of 50 it is 5 + 35 = 40.
                var targetEnd = track.Items
                    .Where(focus => !removedIds.Contains(focus.Id.Value) && focus.Start >= neighborEnd)
                    .Select(focus => (int?)focus.Start).Min() ?? lane.Length;

                overrides[previous.Id.Value] = previous.Length + (targetEnd - neighborEnd);
            }

            return overrides;
        }

        private static Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId)
        {
            // Throws HighLevelValidateException when the focus can't be found, so a missing
            // connect end makes the child command fail.
            return workspace.FindFocus(focusId)
                ?? throw new HighLevelValidateException("The focus is not in the workspace.");
        }
    }
}
