/*
 * Removes one item, looked up by id, and reinserts it at its former index on undo.
 * ValidateResolution resolves the item and ValidateAdmission records its index. Admission reads
 * _item, so resolution must come first. If the item is a soft-link type and is already gone,
 * resolution throws CommandBenignNoOpException instead of failing the lookup.
 */
using System;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Contiguous.BaseContiguous;

public sealed class BaseRemoveItemCommand<TTrack, TItem> : Command
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    private static readonly bool IsSoftLinkTarget = typeof(ISoftLinkEntity).IsAssignableFrom(typeof(TItem));

    private readonly Func<TTrack> _resolveTrack;
    private readonly Guid _itemId;

    [CreationOwned]
    private TItem _item = null!;
    private int _readdIndex;

    public BaseRemoveItemCommand(Func<TTrack> resolveTrack, Guid itemId)
    {
        _resolveTrack = resolveTrack;
        _itemId = itemId;
    }

    public BaseRemoveItemCommand(TTrack track, TItem item)
        : this(() => track, item.Id)
    { }

    protected override Command CreateShadowCommand()
    {
        TTrack newTrack = _resolveTrack().CloneShallow();
        // The shadow takes the resolved item's Id when one is set, and falls back to the id given
        // at construction otherwise.
        return new BaseRemoveItemCommand<TTrack, TItem>(() => newTrack, _item?.Id ?? _itemId);
    }

    protected override void ValidateResolution()
    {
        TTrack track = _resolveTrack();

        // Only soft-link item types get the benign no-op. For any other type, a missing id goes
        // straight to GetById.
        if (IsSoftLinkTarget && !track.Contains(_itemId))
        {
            throw new CommandBenignNoOpException();
        }

        _item = track.GetById(_itemId);
    }

    protected override void ValidateAdmission()
    {
        TTrack track = _resolveTrack();
        _readdIndex = track.IndexOf(_item);
    }

    protected override bool HasWork() => true;

    protected override void DoExecute() => _resolveTrack().Remove(_item);

    protected override void DoUndo()
    {
        TTrack track = _resolveTrack();
        // The index is clamped to the current item count, so the reinsert stays in range if the
        // track has shrunk.
        track.Insert(Math.Min(_readdIndex, track.Items.Count), _item);
    }
}
