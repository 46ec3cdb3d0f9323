/*
 * Moves a contiguous range of items, bounded by a first and a last item id, to a drop index. The
 * move happens either within one track or from a source track to a destination track.
 * ValidateResolution checks that both tracks and both items resolve. ValidateAdmission then
 * records where the range starts in the source. Undo needs that start, so admission must run
 * before execute. A move within one track uses MoveRange. A move across tracks goes through
 * BaseContiguousOrchestrator.MoveRangeBetweenTracks with the supplied rules. Undo reverses the
 * same path back to the recorded start, and does nothing if either item has left the destination.
 */
using System;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Contiguous.BaseContiguous;

public class BaseMoveCommand<TTrack, TItem> : Command
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    private readonly Func<TTrack> _resolveSource;
    private readonly Func<TTrack> _resolveDestination;
    private readonly Guid _fromItemId;
    private readonly Guid _toItemId;
    private readonly int _dropIndex;
    private readonly IContiguousTrackRules<TTrack, TItem> _rules;
    /// <summary>
    /// The range's start index in the source before the move. It is set only in ValidateAdmission
    /// and read only by DoUndo.
    /// </summary>
    private int _initStart;

    public BaseMoveCommand(
        Func<TTrack> resolveSource,
        Func<TTrack> resolveDestination,
        Guid fromItemId,
        Guid toItemId,
        int dropIndex,
        IContiguousTrackRules<TTrack, TItem> rules)
    {
        _resolveSource = resolveSource;
        _resolveDestination = resolveDestination;
        _fromItemId = fromItemId;
        _toItemId = toItemId;
        _dropIndex = dropIndex;
        _rules = rules;
    }

    /// <summary>
    /// Moves a single item within one track: the same id serves as both ends of the range, and the
    /// same track serves as both source and destination.
    /// </summary>
    public BaseMoveCommand(TTrack track, TItem item, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
        : this(() => track, () => track, item.Id, item.Id, dropIndex, rules)
    { }

    public BaseMoveCommand(TTrack track, TItem fromItem, TItem toItem, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
        : this(() => track, () => track, fromItem.Id, toItem.Id, dropIndex, rules)
    { }

    public BaseMoveCommand(TTrack source, TTrack destination, TItem fromItem, TItem toItem, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
        : this(() => source, () => destination, fromItem.Id, toItem.Id, dropIndex, rules)
    { }

    public BaseMoveCommand(Func<TTrack> resolveTrack, Guid itemId, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
        : this(resolveTrack, resolveTrack, itemId, itemId, dropIndex, rules)
    { }

    public BaseMoveCommand(Func<TTrack> resolveTrack, Guid fromItemId, Guid toItemId, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules)
        : this(resolveTrack, resolveTrack, fromItemId, toItemId, dropIndex, rules)
    { }

    protected override Command CreateShadowCommand()
    {
        TTrack newSource = _resolveSource().CloneShallow();
        TTrack newDestination = _resolveDestination().CloneShallow();
        return new BaseMoveCommand<TTrack, TItem>(() => newSource, () => newDestination,
            _fromItemId, _toItemId, _dropIndex, _rules);
    }

    protected override void ValidateResolution()
    {
        // The results are thrown away. These calls exist only so that any failure in resolving the
        // tracks or items arises in this step.
        _ = _resolveDestination();
        TTrack source = _resolveSource();
        // Both items are looked up in the source, so the range must start out there.
        _ = source.GetById(_fromItemId);
        _ = source.GetById(_toItemId);
    }

    protected override void ValidateAdmission()
    {
        TTrack source = _resolveSource();
        TItem fromItem = source.GetById(_fromItemId);
        TItem toItem = source.GetById(_toItemId);
        _initStart = source.GetStorageItemsRange(fromItem, toItem).Start;
    }

    protected override bool HasWork()
    {
        TTrack source = _resolveSource();
        TTrack destination = _resolveDestination();
        TItem fromItem = source.GetById(_fromItemId);
        TItem toItem = source.GetById(_toItemId);

        // Tracks are compared by Id. Across tracks there is always work, even when the drop index
        // equals the range's current start.
        if (source.Id != destination.Id)
        {
            return true;
        }

        int srcStart = source.GetStorageItemsRange(fromItem, toItem).Start;
        // Within one track, nothing is done when the range already starts at the drop index.
        // Example: a range starting at 4 with drop index 4 gives false.
        return srcStart != _dropIndex;
    }

    protected override void DoExecute()
    {
        TTrack source = _resolveSource();
        TTrack destination = _resolveDestination();
        TItem fromItem = source.GetById(_fromItemId);
        TItem toItem = source.GetById(_toItemId);

        if (source.Id == destination.Id)
        {
            source.MoveRange(fromItem, toItem, _dropIndex);
            return;
        }

        BaseContiguousOrchestrator<TTrack, TItem>.MoveRangeBetweenTracks(
            source, destination, fromItem, toItem, _dropIndex, _rules);
    }

    protected override void DoUndo()
    {
        TTrack source = _resolveSource();
        TTrack destination = _resolveDestination();

        // After execute the items sit in the destination. If either one is missing, undo leaves
        // both tracks untouched.
        if (!destination.Contains(_fromItemId) || !destination.Contains(_toItemId))
        {
            return;
        }

        // The items are looked up in the destination, which is where execute left them.
        TItem fromItem = destination.GetById(_fromItemId);
        TItem toItem = destination.GetById(_toItemId);

        if (source.Id == destination.Id)
        {
            source.MoveRange(fromItem, toItem, _initStart);
            return;
        }

        // Source and destination swap roles, sending the range back to its recorded start.
        BaseContiguousOrchestrator<TTrack, TItem>.MoveRangeBetweenTracks(
            destination, source, fromItem, toItem, _initStart, _rules);
    }
}
