/*
 * Replaces one item in a track, found by id, with a new instance, and undoes this by replacing in
 * the opposite direction. ValidateResolution resolves the old item and keeps it for undo. A
 * soft-link item that is already absent raises CommandBenignNoOpException. HasWork is false when
 * the new item is the very same object as the old one. Undo does nothing once the new item's Id is
 * no longer in the track.
 */
using System;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Contiguous.BaseContiguous;

public class BaseReplaceItemCommand<TTrack, TItem> : Command
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    private static readonly bool IsSoftLinkTarget = typeof(ISoftLinkEntity).IsAssignableFrom(typeof(TItem));

    private readonly Func<TTrack> _resolveTrack;
    private readonly Guid _replaceItemId;
    private readonly TItem _newItem;
    /// <summary>
    /// Set in ValidateResolution. Execute, undo and HasWork all depend on this value.
    /// </summary>
    private TItem _replaceItem = null!;

    public BaseReplaceItemCommand(Func<TTrack> resolveTrack, Guid replaceItemId, TItem newItem)
    {
        _resolveTrack = resolveTrack;
        _replaceItemId = replaceItemId;
        _newItem = newItem;
    }

    public BaseReplaceItemCommand(TTrack track, TItem replaceItem, TItem newItem)
        : this(() => track, replaceItem.Id, newItem)
    { }

    protected override Command CreateShadowCommand()
    {
        TTrack newTrack = _resolveTrack().CloneShallow();
        return new BaseReplaceItemCommand<TTrack, TItem>(() => newTrack, _replaceItemId, _newItem);
    }

    protected override void ValidateResolution()
    {
        TTrack track = _resolveTrack();

        if (IsSoftLinkTarget && !track.Contains(_replaceItemId))
        {
            throw new CommandBenignNoOpException();
        }

        _replaceItem = track.GetById(_replaceItemId);
    }

    /// <summary>
    /// This is a reference check, not an Id check. A different instance with the same Id still
    /// counts as work.
    /// </summary>
    protected override bool HasWork() => !ReferenceEquals(_replaceItem, _newItem);

    protected override void DoExecute() => _resolveTrack().Replace(_replaceItem, _newItem);

    protected override void DoUndo()
    {
        TTrack track = _resolveTrack();

        // If the new item has since been removed, there is nothing to swap back.
        if (!track.Contains(_newItem.Id))
        {
            return;
        }

        track.Replace(_newItem, _replaceItem);
    }
}
