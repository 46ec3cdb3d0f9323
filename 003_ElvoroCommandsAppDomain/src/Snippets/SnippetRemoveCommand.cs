/*
 * Removes snippets together with every connection touching them, as a group of two child commands.
 * PopulateCommands gathers the connections touching any listed snippet, removes duplicate ids, and
 * adds a disconnect command ahead of the snippet remove command. Both children resolve through
 * this command's resolver, so a shadow's cloned manager is the one they change.
 */
using Elvoro.Core.CommandCore;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Corkboard;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Snippets;

public class SnippetRemoveCommand : GroupCommand
{
    private Func<CorkboardManager> _resolveManager;
    private IReadOnlyList<SnippetId> _snippetIds;

    public SnippetRemoveCommand(Func<CorkboardManager> resolveManager, IReadOnlyList<SnippetId> snippetIds)
    {
        _resolveManager = resolveManager;
        _snippetIds = snippetIds;
    }

    public SnippetRemoveCommand(CorkboardManager manager, IReadOnlyList<Snippet> snippets)
        : this(() => manager, snippets.Select(s => s.Id).ToList())
    {
    }

    public override string DisplayLabel => "Remove card";

    protected override void ValidateResolution()
        => _resolveManager().Snippets.GetItems(_snippetIds.Select(id => id.Value).ToList());

    protected override Command CreateShadowCommand()
    {
        // The shallow clone is taken once, here, and shared by the shadow and its children.
        var shadow = _resolveManager().CloneShallow();
        return new SnippetRemoveCommand(() => shadow, _snippetIds);
    }

    protected override void PopulateCommands()
    {
        var manager = _resolveManager();
        var snippets = manager.Snippets.GetItems(_snippetIds.Select(id => id.Value).ToList());
        var connectionIds = snippets
            .SelectMany(manager.ConnectionsTouching)
            .Select(c => c.Id)
            .Distinct()
            .ToList();

        AddCommand(new SnippetDisconnectCommand(_resolveManager, connectionIds));
        // SnippetTrack reads Snippets through the resolver on each call, so the track comes from
        // whichever manager the resolver returns at that moment.
        AddCommand(new ScopedIdentityRemoveCommand<Snippet>(() => SnippetTrack(), _snippetIds.Select(id => id.Value).ToList()));
    }

    protected override void PrepareUndo()
    {
    }

    private Elvoro.Core.Structures.Tracks.IdentityTrack<Snippet> SnippetTrack()
        => _resolveManager().Snippets;
}
