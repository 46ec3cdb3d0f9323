/*
 * Base for group commands that remove one entity from a LibraryManager, holding only its Guid and
 * a manager resolver; ValidateResolution calls the resolver once so a manager that cannot be
 * resolved fails during resolution.
 */
using Elvoro.AppDomain.Library;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;

public abstract class RemoveFromRegistryCommand<T> : GroupCommand
{
    private Func<LibraryManager> _resolveManager;
    private Guid _entityId;

    protected RemoveFromRegistryCommand(
        Func<LibraryManager> resolveManager,
        Guid entityId)
    {
        _resolveManager = resolveManager;
        _entityId = entityId;
    }

    protected Guid EntityId => _entityId;

    protected LibraryManager ResolveManager() => _resolveManager();

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        _resolveManager();
    }
}
