using System.Diagnostics.CodeAnalysis;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Shared;

#pragma warning disable MA0048 // The member options below each earn a base-level override; a file holding two class declarations is the accepted layout for them.

/// <summary>
/// Moves FromId in relation to ToId to DropIndex; undo shifts the same pair back to the index
/// FromId held at admission.
/// </summary>
public abstract class ReorderNamedIdentitySetCommand<TRegistry, T> : Command
    where T : class, IUnique, IName
{
    #region Constructors

    protected ReorderNamedIdentitySetCommand(
        Func<TRegistry> resolveRegistry,
        Func<TRegistry, NamedIdentitySet<T>> selectSet,
        Guid fromId,
        Guid toId,
        int dropIndex,
        Func<TRegistry, TRegistry> cloneShallow)
    {
        _resolveRegistry = resolveRegistry;
        _selectSet = selectSet;
        FromId = fromId;
        ToId = toId;
        DropIndex = dropIndex;
        _cloneShallow = cloneShallow;
    }

    #endregion

    #region Fields

    private readonly Func<TRegistry, TRegistry> _cloneShallow;
    private readonly Func<TRegistry> _resolveRegistry;

    private readonly Func<TRegistry, NamedIdentitySet<T>> _selectSet;

    /// <summary>Captured at admission: the original index is the one this move reverses, and the entity can arrive with the move that makes it admissible.</summary>
    private int _originalIndex;

    #endregion

    #region Properties

    protected Guid FromId { get; }
    protected Guid ToId { get; }
    protected int DropIndex { get; }

    /// <summary>
    /// Resolved fresh on each access, so every step sees the live registry, or for a shadow, its
    /// clone.
    /// </summary>
    protected NamedIdentitySet<T> Set => _selectSet(_resolveRegistry());

    #endregion

    #region Methods

    public override ChangeSet DescribeChanges() => CommandChangeScope.Describe<T>(CommandChangeScope.ReorderAspects);

    #endregion

    /// <summary>There is work only when the drop index lies outside the span from the moved entity to the target.</summary>
    protected override bool HasWork()
    {
        var set = Set;
        // There is no work when DropIndex falls between the two positions. With FromId at 2 and
        // ToId at 5, a DropIndex of 3 does nothing, while 1 or 6 moves the entity.
        return DropIndex < set.IndexOf(FromId) || DropIndex > set.IndexOf(ToId);
    }

    /// <summary>Both entities must resolve, so a move whose entity has been removed refuses the command.</summary>
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var set = Set;
        // Get is called only for its throw, which refuses the move when either entity is gone; the
        // result is discarded.
        set.Get(FromId);
        set.Get(ToId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _originalIndex = Set.IndexOf(FromId);
    }

    protected override void DoExecute()
    {
        var set = Set;
        set.Shift(set.Get(FromId), set.Get(ToId), DropIndex);
    }

    protected override void DoUndo()
    {
        var set = Set;
        set.Shift(set.Get(FromId), set.Get(ToId), _originalIndex);
    }

    protected sealed override Command CreateShadowCommand()
    {
        var clone = _cloneShallow(_resolveRegistry());
        // Sealed, so every reorder clones exactly once and subclasses only choose the concrete
        // type that runs on the clone.
        return CreateShadowOver(() => clone);
    }

    /// <summary>
    /// The shadow replays the shift on the cloned registry, constructing whatever command the concrete
    /// reorder is, so the shadow is of the concrete type.
    /// </summary>
    protected abstract Command CreateShadowOver(Func<TRegistry> resolveClone);
}
