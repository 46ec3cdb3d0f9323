using Elvoro.AppDomain.Corkboard;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Commands.AppDomain.Snippets;

public partial class SnippetMoveCommand
{
    /// <summary>
    /// Cards are looked up by id on every step, so the command follows the manager the resolver
    /// returns; the shadow pass runs on a deep clone of the board.
    /// </summary>
    public SnippetMoveCommand(Func<CorkboardManager> resolveManager, IReadOnlyDictionary<Guid, (Rect From, Rect To)> moves)
        : base(
            resolveManager,
            moves,
            static (manager, id) => manager.Snippets.GetById(id),
            static (snippet, bounds) => snippet.Bounds = bounds,
            static (manager, ids) =>
            {
                foreach (var id in ids)
                    manager.Snippets.GetById(id);
            },
            static (from, to) => from.Equals(to),
            static manager => manager.CloneDeep(),
            ChangeAspects.Layout)
    {
        _resolveManager = resolveManager;
        _movedSnippetIds = moves.Keys.ToList();
    }
}
