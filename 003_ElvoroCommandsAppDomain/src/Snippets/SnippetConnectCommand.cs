/*
 * Creates a connection between two snippets and undoes it by removing that same connection
 * instance. The connection id is generated once in the constructor, so a repeated execute builds a
 * connection with the same id. DoExecute resolves both snippets, builds the connection and adds it
 * to Connections. HasWork reports no work when both ids are equal.
 */
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Corkboard;
using Elvoro.Core.Ids;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Snippets;

public class SnippetConnectCommand : Command
{
    private Func<CorkboardManager> _resolveManager;
    private SnippetId _snippetAId;
    private SnippetId _snippetBId;
    private SnippetConnection _newConnect;
    private readonly SnippetConnectionId _pendingConnectionId;

    public SnippetConnectCommand(Func<CorkboardManager> resolveManager, SnippetId snippetAId, SnippetId snippetBId)
    {
        _resolveManager = resolveManager;
        _snippetAId = snippetAId;
        _snippetBId = snippetBId;
        // Fixed at construction rather than in DoExecute, so the id stays the same across redo.
        _pendingConnectionId = SnippetConnectionId.New();
    }

    public SnippetConnectCommand(CorkboardManager manager, Snippet snippetA, Snippet snippetB)
        : this(() => manager, snippetA.Id, snippetB.Id)
    {
    }

    public override string DisplayLabel => "Connect cards";

    public override ChangeSet DescribeChanges()
        => CommandChangeScope.Describe<SnippetConnection>(ChangeAspects.Structure | ChangeAspects.Ordering | ChangeAspects.Structure | ChangeAspects.Metadata);

    protected override bool HasWork()
        => _snippetAId != _snippetBId;

    protected override void ValidateResolution()
    {
        _resolveManager().Snippets.GetItems(new List<Guid> { _snippetAId.Value, _snippetBId.Value });
    }

    protected override Command CreateShadowCommand()
    {
        var shadow = _resolveManager().CloneShallow();
        // The shallow clone is taken once, now; building the shadow through the constructor gives
        // it its own new connection id.
        return new SnippetConnectCommand(() => shadow, _snippetAId, _snippetBId);
    }

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        var pair = manager.Snippets.GetItems(new List<Guid> { _snippetAId.Value, _snippetBId.Value });
        // Stored so PrepareUndo and DoUndo can refer to the exact instance that was added.
        _newConnect = new SnippetConnection(_pendingConnectionId, pair[0], pair[1]);
        manager.Connections.Add(_newConnect);
}

	protected override void PrepareUndo()
	{
		// Relies on DoExecute having set _newConnect; the connection is only looked up here, not
		// changed.
		var connectionId = _newConnect.Id.Value;
		_resolveManager().Connections.GetById(connectionId);
	}

	protected override void DoUndo()
		=> _resolveManager().Connections.Remove(_newConnect);
}
