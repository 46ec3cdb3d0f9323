/*
 * Adds a list of items to a track, either at a given index or at the end, and takes them back out
 * on undo. The track is fetched through a delegate at every step. When no index is given, the
 * first execute records where the append landed. Later executes reuse that position, clamped to
 * the track's current size, so a redo puts the items back in the same place. The shadow command
 * works on a shallow clone of the track and carries over the recorded append index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Contiguous.BaseContiguous;

public class BaseAddCommand<TTrack, TItem> : Command
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// Computed once for each closed generic type. It is true when TItem implements
    /// ISoftLinkEntity, which switches undo to the filtered removal.
    /// </summary>
    private static readonly bool IsSoftLinkTarget = typeof(ISoftLinkEntity).IsAssignableFrom(typeof(TItem));

    private readonly Func<TTrack> _resolveTrack;
    /// <summary>
    /// The caller's list is held as given. HasWork, execute and undo all read from this same list.
    /// </summary>
    private readonly IReadOnlyList<TItem> _liveItems;
    private readonly int? _addIndex;
    /// <summary>
    /// Stays null until the first append-mode execute sets it, and is never changed after that.
    /// </summary>
    private int? _frozenAppendIndex;

    public BaseAddCommand(Func<TTrack> resolveTrack, IReadOnlyList<TItem> addItems, int? addIndex = null)
    {
        _resolveTrack = resolveTrack;
        _addIndex = addIndex;
        _liveItems = addItems;
    }

    public BaseAddCommand(TTrack track, IReadOnlyList<TItem> items, int? addIndex = null)
        : this(() => track, items, addIndex)
    { }

    protected override Command CreateShadowCommand()
    {
        TTrack newTrack = _resolveTrack().CloneShallow();
        return new BaseAddCommand<TTrack, TItem>(() => newTrack, _liveItems, _addIndex)
        {
            _frozenAppendIndex = _frozenAppendIndex
        };
    }

    protected override bool HasWork() => _liveItems.Any();

    protected override void DoExecute()
    {
        TTrack track = _resolveTrack();
        if (_addIndex.HasValue)
        {
            track.InsertRange(_addIndex.Value, _liveItems);
        }
        else
        {
            // Example: a track with 3 items gets appendIndex 3. On a redo where the track has 5
            // items, the insert still goes to 3. If the track has only 2 items, Min clamps the
            // insert to 2.
            int appendIndex = _frozenAppendIndex ?? track.Items.Count;
            track.InsertRange(Math.Min(appendIndex, track.Items.Count), _liveItems);
            _frozenAppendIndex ??= appendIndex;
        }
    }

    /// <summary>
    /// Takes the added items back out. Soft-link items removed since are skipped rather than
    /// failing the undo.
    /// </summary>
    protected override void DoUndo()
    {
        TTrack track = _resolveTrack();
        // For soft-link items, the list is rebuilt with only those whose Id the track still
        // contains. For any other item type, the whole list goes to RemoveRange.
        IReadOnlyList<TItem> items = IsSoftLinkTarget
            ? _liveItems.Where(item => track.Contains(item.Id)).ToList()
            : _liveItems;
        track.RemoveRange(items);
    }
}
