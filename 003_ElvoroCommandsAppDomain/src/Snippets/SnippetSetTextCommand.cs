/*
 * Replaces one snippet's text on execute and restores the caller-given previous text on undo,
 * resolving the snippet by id through the manager each time. A shadow copy runs over a deep clone
 * of the manager with the same two texts.
 */
using Elvoro.AppDomain.Corkboard;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Snippets
{
    public sealed class SnippetSetTextCommand : Command
    {
        private readonly Func<CorkboardManager> _resolveManager;
        private readonly SnippetId _snippetId;
        private readonly string _fromText;
        private readonly string _toText;

        /// <summary>
        /// fromText is stored as given and never read from the snippet, so undo restores whatever
        /// the caller recorded.
        /// </summary>
        public SnippetSetTextCommand(Func<CorkboardManager> resolveCorkboardManager, SnippetId snippetId, string fromText,
            string toText)
        {
            _resolveManager = resolveCorkboardManager;
            _snippetId = snippetId;
            _fromText = fromText;
            _toText = toText;
        }

        private Snippet GetSnippet()
            => _resolveManager().Snippets.GetById(_snippetId.Value);

        /// <summary>
        /// String != is an ordinal comparison, so "a" to "A" counts as work, while identical texts
        /// mean nothing to do.
        /// </summary>
        protected override bool HasWork() => _fromText != _toText;

        public override ChangeSet DescribeChanges()
            => CommandChangeScope.Describe<Snippet>(ChangeAspects.Content);

        protected override Command CreateShadowCommand()
        {
            // A deep clone, so setting Text in the shadow leaves the live snippet untouched.
            var clone = _resolveManager().CloneDeep();
            return new SnippetSetTextCommand(resolveCorkboardManager: () => clone, _snippetId, _fromText, _toText);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // Looks up the snippet after the base check; the result is discarded.
            GetSnippet();
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            // The same lookup after the base step; its result is discarded.
            GetSnippet();
        }

        protected override void DoExecute()
        {
            var snippet = GetSnippet();
            snippet.Text = _toText;
        }

        protected override void DoUndo()
        {
            var snippet = GetSnippet();
            snippet.Text = _fromText;
        }
    }
}
