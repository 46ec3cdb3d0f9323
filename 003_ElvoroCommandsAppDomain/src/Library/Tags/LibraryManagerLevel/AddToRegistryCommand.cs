/*
 * Base for group commands that add one entity to a LibraryManager, holding the entity and a
 * manager resolver that ValidateResolution calls once so resolution failures surface in that
 * phase.
 */
using Elvoro.AppDomain.Library;
using Elvoro.Core.CommandCore;

namespace Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;

public abstract class AddToRegistryCommand<T> : GroupCommand
{
    private Func<LibraryManager> _resolveManager;
    private T _entity;

    protected AddToRegistryCommand(
        Func<LibraryManager> resolveManager,
        T entity)
    {
        _resolveManager = resolveManager;
        _entity = entity;
    }

    protected T Entity => _entity;

    protected LibraryManager ResolveManager() => _resolveManager();

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        _resolveManager();
    }
}
