/*
 * Removes snippet connections by id through the generic scoped remove command over the manager's
 * Connections track. Both constructors reduce their input to raw Guid values, and the manager
 * overload wraps a fixed manager in a resolver.
 */
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Corkboard;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Snippets;

public class SnippetDisconnectCommand : ScopedIdentityRemoveCommand<SnippetConnection>
{
    public SnippetDisconnectCommand(Func<CorkboardManager> resolveManager, IReadOnlyList<SnippetConnectionId> connectionIds)
        : base(() => resolveManager().Connections, connectionIds.Select(id => id.Value).ToList())
    {
    }

    public SnippetDisconnectCommand(CorkboardManager manager, IReadOnlyList<SnippetConnection> connections)
        : this(() => manager, connections.Select(c => c.Id).ToList())
    {
    }
}
