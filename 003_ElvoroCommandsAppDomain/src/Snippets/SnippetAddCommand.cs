/*
 * Adds snippets to the corkboard through the generic scoped add command over the manager's
 * Snippets track. The resolver overload reads Snippets on each call, and the manager overload
 * wraps a fixed manager in a resolver.
 */
using Elvoro.Core.CommandCore;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Corkboard;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Snippets;

/**
* Adds one or more snippets to the corkboard.
*/
public class SnippetAddCommand : ScopedIdentityAddCommand<Snippet>
{
    public SnippetAddCommand(Func<CorkboardManager> resolveManager, IReadOnlyList<Snippet> snippets)
        : base(() => resolveManager().Snippets, snippets)
    {
    }

    public SnippetAddCommand(CorkboardManager manager, IReadOnlyList<Snippet> snippets)
        : this(() => manager, snippets)
    {
    }
}
