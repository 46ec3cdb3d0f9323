/*
 * Shifts a contiguous range of items, bounded by a first and a last item, to a drop index within
 * one track. It uses BaseContiguousOrchestrator.ShiftRange with the supplied rules.
 * ValidateResolution resolves both items once and stores them for HasWork and execute.
 * ValidateAdmission records the range's start, which undo moves it back to. Undo looks the items
 * up again by id and calls MoveRange directly, without the rules.
 */
using System;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Contiguous.BaseContiguous;

public class BaseShiftCommand<TTrack, TItem> : Command
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    private readonly Func<TTrack> _resolveTrack;
    private readonly Guid _fromItemId;
    private readonly Guid _toItemId;
    private readonly int _dropIndex;
    private readonly IContiguousTrackRules<TTrack, TItem> _rules;
    /// <summary>
    /// Resolved once in ValidateResolution and reused by admission, HasWork and execute. Undo does
    /// not use these fields.
    /// </summary>
    private TItem _fromItem = null!;
    /// <summary>
    /// The range's start before the shift. It is set only by ValidateAdmission and read only by
    /// undo.
    /// </summary>
    private int _initStart;
    private TItem _toItem = null!;

    public BaseShiftCommand(Func<TTrack> resolveTrack, Guid fromItemId, Guid toItemId, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
    {
        _resolveTrack = resolveTrack;
        _fromItemId = fromItemId;
        _toItemId = toItemId;
        _dropIndex = dropIndex;
        _rules = rules;
    }

    /// <summary>
    /// Shifts a single item: its id bounds both ends of the range.
    /// </summary>
    public BaseShiftCommand(TTrack track, TItem item, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
        : this(() => track, item.Id, item.Id, dropIndex, rules)
    { }

    public BaseShiftCommand(TTrack track, TItem fromItem, TItem toItem, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
        : this(() => track, fromItem.Id, toItem.Id, dropIndex, rules)
    { }

    public BaseShiftCommand(Func<TTrack> resolveTrack, Guid itemId, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
        : this(resolveTrack, itemId, itemId, dropIndex, rules)
    { }

    protected override Command CreateShadowCommand()
    {
        TTrack newTrack = _resolveTrack().CloneShallow();
        return new BaseShiftCommand<TTrack, TItem>(() => newTrack, _fromItemId, _toItemId, _dropIndex, _rules);
    }

    protected override void ValidateResolution()
    {
        TTrack track = _resolveTrack();
        _fromItem = track.GetById(_fromItemId);
        _toItem = track.GetById(_toItemId);
    }

    protected override void ValidateAdmission()
    {
        TTrack track = _resolveTrack();
        _initStart = track.GetStorageItemsRange(_fromItem, _toItem).Start;
    }

    protected override bool HasWork()
    {
        TTrack track = _resolveTrack();
        var range = track.GetStorageItemsRange(_fromItem, _toItem);
        // There is no work when the drop index falls inside the current range. Example: start 2
        // with length 3 covers indices 2 to 4. A drop at 4 gives false, and a drop at 5 gives
        // true.
        return !(_dropIndex >= range.Start && _dropIndex < range.Start + range.Length);
    }

    protected override void DoExecute()
    {
        BaseContiguousOrchestrator<TTrack, TItem>.ShiftRange(_resolveTrack(), _fromItem, _toItem, _dropIndex, _rules);
    }

    protected override void DoUndo()
    {
        TTrack track = _resolveTrack();
        // The items are resolved again by id, so undo uses whatever instances the track holds now.
        TItem fromItem = track.GetById(_fromItemId);
        TItem toItem = track.GetById(_toItemId);
        track.MoveRange(fromItem, toItem, _initStart);
    }
}
