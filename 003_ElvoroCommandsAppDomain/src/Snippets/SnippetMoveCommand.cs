/*
 * Moves snippets between given from and to rectangles as a batch transition over the corkboard
 * manager's snippets, with Rect as the transitioned state.
 */
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Commands.AppDomain.Snippets;

/// <summary>
/// Moves one or more snippets between explicit from/to rects.
/// </summary>
public partial class SnippetMoveCommand : BatchTransitionCommand<CorkboardManager, Snippet, Rect>
{
    private readonly Func<CorkboardManager> _resolveManager;
    private readonly IReadOnlyList<Guid> _movedSnippetIds;

    /// <summary>
    /// Wraps the fixed manager in a resolver and forwards the from/to pairs, keyed by snippet Guid,
    /// to the resolver overload.
    /// </summary>
    public SnippetMoveCommand(CorkboardManager manager, IReadOnlyDictionary<Guid, (Rect From, Rect To)> moves)
        : this(() => manager, moves)
    {
    }

    public override string DisplayLabel => "Move card";
}
