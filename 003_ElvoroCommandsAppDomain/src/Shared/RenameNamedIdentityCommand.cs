/*
 * Renames one entity of a registry, and undo renames it back to the name it had at admission. The
 * entity is looked up by id through the supplied resolver on every step instead of being held, so
 * each step works on whatever instance the registry currently has. Whether there is work is
 * decided with the configured string comparison. Undo is refused when the set already holds the
 * original name. The shadow runs the same rename over a cloned registry.
 */
using System.Diagnostics.CodeAnalysis;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Shared;

#pragma warning disable MA0048 // The member options below each earn a base-level override; a file holding two class declarations is the accepted layout for them.

public class RenameNamedIdentityCommand<TRegistry, TEntity> : Command
    where TEntity : class, IUnique, IName
{
    #region Constructors

    /// <summary>
    /// Every behaviour comes in as a delegate: the lookup, the name read, the rename write, the
    /// clone and the set used for the undo check.
    /// </summary>
    protected RenameNamedIdentityCommand(
        Func<TRegistry> resolveRegistry,
        Guid entityId,
        string newName,
        Func<TRegistry, Guid, TEntity> resolve,
        Func<TEntity, string> getName,
        Action<TRegistry, TEntity, string> rename,
        Func<TRegistry, TRegistry> cloneRegistry,
        StringComparison nameComparison,
        Func<TRegistry, NamedIdentitySet<TEntity>> getSet)
    {
        _resolveRegistry = resolveRegistry;
        _entityId = entityId;
        _newName = newName;
        _resolve = resolve;
        _getName = getName;
        _rename = rename;
        _cloneRegistry = cloneRegistry;
        _nameComparison = nameComparison;
        _getSet = getSet;
    }

    #endregion

    #region Fields

    private readonly Func<TRegistry, TRegistry> _cloneRegistry;
    private readonly Guid _entityId;
    private readonly Func<TEntity, string> _getName;
    private readonly Func<TRegistry, NamedIdentitySet<TEntity>> _getSet;
    /// <summary>
    /// Used only by HasWork. Under OrdinalIgnoreCase, renaming "Hero" to "hero" counts as no work;
    /// under Ordinal it counts as work.
    /// </summary>
    private readonly StringComparison _nameComparison;
    private readonly string _newName;
    private readonly Action<TRegistry, TEntity, string> _rename;
    private readonly Func<TRegistry, Guid, TEntity> _resolve;
    private readonly Func<TRegistry> _resolveRegistry;

    /// <summary>
    /// Empty until admission records the entity's current name.
    /// </summary>
    private string _originalName = string.Empty;

    #endregion

    #region Methods

    public override ChangeSet DescribeChanges() => CommandChangeScope.Describe<TEntity>(CommandChangeScope.RenameAspects);

    /// <summary>Resolves the entity by id(after every move), so a rename that has lost its entity refuses the command.</summary>
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The result is discarded.
        _resolve(_resolveRegistry(), _entityId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Captured here, not at construction: the rename's entity and its original name may come to exist only within an admitted group.
        _originalName = _getName(_resolve(_resolveRegistry(), _entityId));
    }

    protected override bool HasWork()
        => !string.Equals(_originalName, _newName, _nameComparison);

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        // Example: after "A" is renamed to "B", another entity takes the name "A"; the undo then
        // throws instead of producing two entities named "A".
        if (_getSet(_resolveRegistry()).Exists(_originalName))
            throw new DomainValidationException($"{typeof(TEntity).Name} named '{_originalName}' already exists. Rename it to undo this rename.");
    }

    protected override void DoExecute()
    {
        var registry = _resolveRegistry();
        // The entity is resolved again by id rather than reused from admission.
        _rename(registry, _resolve(registry, _entityId), _newName);
    }

    protected override void DoUndo()
    {
        var registry = _resolveRegistry();
        _rename(registry, _resolve(registry, _entityId), _originalName);
    }

    protected override Command CreateShadowCommand()
    {
        // The registry is cloned once, when the shadow is built, and the shadow's lambda always
        // returns that copy.
        var clone = _cloneRegistry(_resolveRegistry());
        return new RenameNamedIdentityCommand<TRegistry, TEntity>(
            () => clone, _entityId, _newName, _resolve, _getName, _rename, _cloneRegistry, _nameComparison, _getSet);
    }

    #endregion
}
