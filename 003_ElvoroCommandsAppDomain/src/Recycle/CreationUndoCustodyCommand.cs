using System;
using System.Collections.Generic;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Recycle;

/// <summary>
/// Undo for an origination. On undo the entity may still be referenced by another part of the
/// tree (e.g. the same scene already placed in a workspace). In that case the VALUE (with its
/// custody rows) is moved to the recycle bin, its owner-free track, so redo can bring it back
/// out. Live entities are never deleted.
/// </summary>
internal sealed class CreationUndoCustodyCommand<TEntity> : Command
    where TEntity : class, IRecyclable
{
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly TEntity _entity;
    private readonly Func<bool> _isStillReferenced;
    private readonly Func<IReadOnlyList<IRecyclable>>? _buildCustodyRows;
    private readonly string _entityKind;
    private readonly Action<RecycleCustodyReceipt>? _onDivertedToRecycleBin;
    private readonly List<IRecyclable> _divertedRows = new();
    private IReadOnlyList<IRecyclable>? _custodyRows;

    // the owning recycle bin is resolved lazily so shadow re-execution rebinds to the shadow graph

    public CreationUndoCustodyCommand(
        Func<RecycleBin>                   resolveRecycle,
        [CreationOwned] TEntity            entity,
        Func<bool>                         isStillReferenced,
        Func<IReadOnlyList<IRecyclable>>? buildCustodyRows = null,
        string entityKind = "item",
        Action<RecycleCustodyReceipt>? onDivertedToRecycleBin = null)
    {
        _resolveRecycle = resolveRecycle;
        _entity         = entity;
        _isStillReferenced = isStillReferenced;
        _buildCustodyRows  = buildCustodyRows;
        _entityKind        = entityKind;
        _onDivertedToRecycleBin = onDivertedToRecycleBin;
    }

    public bool MovedToRecycleBin { get; private set; }

    public override ChangeSet DescribeChanges()
        => CommandChangeScope.Describe<TEntity>(ChangeAspects.Lifecycle | ChangeAspects.Lifecycle);

    /// <summary>
    /// Always reports work: whether undo diverts anything is only known when it runs.
    /// </summary>
    protected override bool HasWork() => true;

    protected override Command? CreateShadowCommand()
    {
        // The shadow works on a shallow clone of the bin, so shadow re-execution adds to and
        // removes from the clone, not the live bin.
        var recycleClone = _resolveRecycle().CloneShallow();
        return new CreationUndoCustodyCommand<TEntity>(
            () => recycleClone,
            _entity,
            _isStillReferenced,
            _buildCustodyRows,
            _entityKind,
            _onDivertedToRecycleBin);
    }

    protected override void DoExecute()
    {
        // redo takes any rows diverted by the last undo back out of the recycle bin
        var recycle = _resolveRecycle().Items;
        // Walks backwards so RemoveAt(i) leaves the unvisited lower indices in place. Every row
        // leaves the list, even one no longer in the bin.
        for (int i = _divertedRows.Count - 1; i >= 0; i--)
        {
            var row = _divertedRows[i];
            // A row may already have left the bin by other means, so Remove is only attempted when
            // the bin still holds its Id.
            if (recycle.Contains(row.Id))
            {
                recycle.Remove(row);
            }
            _divertedRows.RemoveAt(i);
        }
        MovedToRecycleBin = false;
    }

    protected override void DoUndo()
    {
        // This is decided afresh on each undo. When nothing references the entity, no row enters
        // the bin and the callback is not invoked.
        MovedToRecycleBin = _isStillReferenced();
        if (!MovedToRecycleBin)
        {
            return;
        }
        // Custody rows are built afresh on each diverting undo, so they match the state just
        // before this undo. With no builder, the entity alone is the only row.
        _custodyRows = _buildCustodyRows?.Invoke() ?? new[] { (IRecyclable)_entity };
        var recycle = _resolveRecycle().Items;
        // Only the rows from this undo are tracked, so the next redo takes out exactly these.
        _divertedRows.Clear();
        foreach (var row in _custodyRows)
        {
            recycle.Add(row);
            _divertedRows.Add(row);
        }
        _onDivertedToRecycleBin?.Invoke(new RecycleCustodyReceipt(_entityKind));
    }
}

/// <summary>
/// Typed receipt handed to the diversion callback when an entity is moved to the recycle bin.
/// </summary>
public sealed record RecycleCustodyReceipt(string EntityKind);
