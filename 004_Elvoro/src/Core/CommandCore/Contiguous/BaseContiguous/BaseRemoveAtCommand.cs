/*
 * Removes the item at a fixed index and puts it back at that index on undo. ValidateResolution
 * checks the index against the track's current count, throwing HighLevelValidateException when it
 * is invalid. It also captures the item at that index, which undo reinserts.
 */
using System;
using Elvoro.Core.DomainLogic.Validation.SingleInstances.BaseTypes;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Contiguous.BaseContiguous;

public class BaseRemoveAtCommand<TTrack, TItem> : Command
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    private readonly Func<TTrack> _resolveTrack;
    private readonly int _removeIndex;
    private TItem _readdItem = null!;

    public BaseRemoveAtCommand(Func<TTrack> resolveTrack, int removeIndex)
    {
        _resolveTrack = resolveTrack;
        _removeIndex = removeIndex;
    }

    public BaseRemoveAtCommand(TTrack track, int removeIndex)
        : this(() => track, removeIndex)
    { }

    protected override Command CreateShadowCommand()
    {
        TTrack newTrack = _resolveTrack().CloneShallow();
        return new BaseRemoveAtCommand<TTrack, TItem>(() => newTrack, _removeIndex);
    }

    protected override void ValidateResolution()
    {
        TTrack track = _resolveTrack();
        if (!ListValidation.ValidExistingIndex(track.Count, _removeIndex))
        {
            throw new HighLevelValidateException("Index out of range at execution time.");
        }

        // This reference is the only record of the removed item. Undo depends on this step having
        // run.
        _readdItem = track[_removeIndex];
    }

    protected override bool HasWork() => true;

    protected override void DoExecute() => _resolveTrack().RemoveAt(_removeIndex);

    protected override void DoUndo()
    {
        TTrack track = _resolveTrack();
        // The index is clamped to the current count. Example: an item removed from index 5 of a
        // track that now has 3 items is reinserted at 3.
        track.Insert(Math.Min(_removeIndex, track.Count), _readdItem);
    }
}
