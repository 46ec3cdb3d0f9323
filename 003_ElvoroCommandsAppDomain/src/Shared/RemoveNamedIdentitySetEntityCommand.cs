/*
 * Removes one entity from a registry's name-keyed set and puts it in the recycle bin; undo takes
 * it back out of the bin and reinserts the same instance where it was. Resolution finds the entity
 * by id and keeps that instance, admission records its index, and execute unregisters it and then
 * adds it to the bin. PrepareUndo checks that the bin still holds the entity and that its name is
 * free before DoUndo changes anything. The shadow replays the removal over a cloned registry and a
 * shallow copy of the bin.
 */
using System.Diagnostics.CodeAnalysis;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Shared;

#pragma warning disable MA0048 // The member options below each earn a base-level override; a file holding two class declarations is the accepted layout for them.

public class RemoveNamedIdentitySetEntityCommand<TRegistry, TEntity> : Command
    where TEntity : class, IUnique, IName, IRecyclable
{
    private readonly Func<TRegistry, TRegistry> _cloneRegistry;
    private readonly Guid _entityId;
    private readonly Func<TRegistry, NamedIdentitySet<TEntity>> _keys;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly Func<TRegistry> _resolveRegistry;
    private readonly Action<TRegistry, TEntity> _unregister;

    /// <summary>
    /// Null until the first execute, then fixed, so a redo puts the entity back at the same bin
    /// position instead of after items added since.
    /// </summary>
    private int? _recycleInsertionIndex;
    /// <summary>
    /// Computed by PrepareUndo and consumed by DoUndo, so undo never computes a position itself.
    /// </summary>
    private int _undoInsertIndex;

    /// <summary>
    /// The entity as captured at resolution, reinstated by undo as the very instance that was unregistered.
    /// Null until resolution runs.
    /// </summary>
    [CreationOwned]
    private TEntity _key = null!;

    /// <summary>
    /// Stays -1 until admission records the entity's position in the set.
    /// </summary>
    private int _originalIndex = -1;

    public RemoveNamedIdentitySetEntityCommand(
        Func<TRegistry> resolveRegistry,
        Func<RecycleBin> resolveRecycle,
        Guid entityId,
        Func<TRegistry, NamedIdentitySet<TEntity>> keys,
        Action<TRegistry, TEntity> unregister,
        Func<TRegistry, TRegistry> cloneRegistry)
    {
        _resolveRegistry = resolveRegistry;
        _resolveRecycle = resolveRecycle;
        _entityId = entityId;
        _keys = keys;
        _unregister = unregister;
        _cloneRegistry = cloneRegistry;
    }

    /// <summary>
    /// The Library kind is added to the entity's own kind.
    /// </summary>
    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(CommandChangeScope.ForEntity<TEntity>() | EntityKinds.Library, CommandChangeScope.MembershipAspects);

    #region Methods

    /// <summary>
    /// Both clones are taken once, here, and captured by the lambdas, so every move of the shadow
    /// touches the copies and leaves the live registry and bin alone.
    /// </summary>
    protected override Command CreateShadowCommand()
    {
        var registryClone = _cloneRegistry(_resolveRegistry());
        var recycleClone = _resolveRecycle().CloneShallow();
        return new RemoveNamedIdentitySetEntityCommand<TRegistry, TEntity>(
            () => registryClone, () => recycleClone,
            _entityId, _keys, _unregister, _cloneRegistry);
    }

    #endregion

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The instance is kept so that undo reinstates that very object rather than looking it up
        // again.
        _key = _keys(_resolveRegistry()).Get(_entityId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _originalIndex = _keys(_resolveRegistry()).IndexOf(_entityId);
    }

    /// <summary>
    /// A resolved entity can always be removed, so there is never a no-op case.
    /// </summary>
    protected override bool HasWork() => true;

    protected override void DoExecute()
    {
        _unregister(_resolveRegistry(), _key);

        var bin = _resolveRecycle().Items;
        // Example: with 3 items in the bin on the first execute, the index becomes 3; if the bin
        // has only 2 items at redo, the Math.Min below clamps the insert to 2.
        _recycleInsertionIndex ??= bin.Items.Count;
        bin.Insert(Math.Min(_recycleInsertionIndex.Value, bin.Items.Count), _key);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        // The entity may have been purged or restored from the bin by other means since the
        // removal, and then there is nothing to undo.
        if (!_resolveRecycle().Items.Contains(_key))
            throw new DomainValidationException($"{typeof(TEntity).Name} '{_key.Name}' is not in the recycle bin, so this removal cannot be undone.");

        // Restore at the captured index rather than appending, so undo puts the entity back where it was.
        var set = _keys(_resolveRegistry());
        // The name is checked before any state changes, so a refused undo leaves both the bin and
        // the set untouched.
        set.ThrowIfNameConflictsOnUndo(_key);
        // Clamped to the current count. Example: an original index of 5 over a set that now has 3
        // items inserts at 3, the end.
        _undoInsertIndex = Math.Min(_originalIndex, set.Items.Count);
    }

    protected override void DoUndo()
    {
        _resolveRecycle().Items.Remove(_key);
        // The bin removal comes first, and refusing duplicate names keeps a stale duplicate from being
        // reinserted.
        _keys(_resolveRegistry()).Insert(_undoInsertIndex, _key, allowDuplicateName: false);
    }
}
