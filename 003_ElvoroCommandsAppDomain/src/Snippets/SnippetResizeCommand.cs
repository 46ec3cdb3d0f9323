/*
 * Resizes one corkboard snippet by setting its Bounds to a target rect on execute and back to the
 * source rect on undo; the caller supplies both rects. The snippet is looked up by id through the
 * manager resolver each time, and whether there is work depends on EqualSize rather than full rect
 * equality. The shadow copy runs over a deep clone of the manager.
 */
using Elvoro.AppDomain.Corkboard;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Commands.AppDomain.Snippets
{
    public class SnippetResizeCommand : Command
    {
        // ── Fields ──

        private readonly SnippetId _snippetId;
        private readonly Rect _from;
        private readonly Rect _to;

        /// <summary>
        /// Called on every lookup rather than cached, so the shadow copy can substitute a cloned
        /// manager.
        /// </summary>
        private readonly Func<CorkboardManager> _resolveManager;

        // ── Construction ──

        public SnippetResizeCommand(Func<CorkboardManager> resolveManager, SnippetId snippetId, Rect from, Rect to)
        {
            _resolveManager = resolveManager;
            _snippetId = snippetId;
            _from = from;
            _to = to;
        }

        /// <summary>
        /// Captures the given manager in a resolver and keeps only the snippet's id.
        /// </summary>
        public SnippetResizeCommand(CorkboardManager manager, Snippet snippet, Rect from, Rect to)
            : this(resolveManager: () => manager,snippetId: snippet.Id,from: from,to: to) { }

        // ── Description ──

        public override string DisplayLabel => "Resize card";

        public override ChangeSet DescribeChanges()
            => CommandChangeScope.Describe<Snippet>(ChangeAspects.Layout);

        // ── Shadow discipline ──

        protected override bool HasWork() => !_from.EqualSize(_to);

        protected override void ValidateResolution()
        {
            // The lookup is used only as a check; its result is discarded.
            _resolveManager().Snippets.GetById(_snippetId.Value);
        }

        protected override Command CreateShadowCommand()
        {
            // A deep clone, so writing Bounds in the shadow leaves the live snippet unchanged.
            var clone = _resolveManager().CloneDeep();
            return new SnippetResizeCommand(() => clone, _snippetId, _from, _to);
        }

        // ── Execution ──

        protected override void DoExecute()
        {
            var snippet = _resolveManager().Snippets.GetById(_snippetId.Value);
            // The whole rect is assigned, so position is set along with size.
            snippet.Bounds = _to;
        }

        protected override void PrepareUndo()
        {
            var snippet = _resolveManager().Snippets.GetById(_snippetId.Value);
        }

        protected override void DoUndo()
        {
            var snippet = _resolveManager().Snippets.GetById(_snippetId.Value);
            // Restores the caller-given rect, not a value read before execute.
            snippet.Bounds = _from;
        }
}
}
