/*
 * Adds a batch of segments to a track as an undoable command. The track and the items are resolved
 * through delegates at execute time, so a shadow copy can point at a cloned track. Without a drop
 * index, the items go in at their own starts. With one, the first execute shifts the batch so its
 * earliest segment starts at that index, and later executes reuse the starts recorded then. Undo
 * removes whichever added segments the track still holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.CommandCore.Segment;

public class SegmentAddCommand<TSegment> : Command where TSegment : class, ISegment<TSegment>
{
    private readonly Func<SegmentTrack<TSegment>> _resolveTrack;
    private readonly Func<IReadOnlyList<TSegment>> _resolveAddItems;
    private readonly ISpaceHolder? _higherSpaces;
    private readonly int? _dropIndex;

    public SegmentAddCommand(
        Func<SegmentTrack<TSegment>> resolveTrack,
        Func<IReadOnlyList<TSegment>> resolveAddItems,
        ISpaceHolder? higherSpaces = null,
        int? dropIndex = null)
    {
        _resolveTrack = resolveTrack;
        _resolveAddItems = resolveAddItems;
        _higherSpaces = higherSpaces;
        _dropIndex = dropIndex;
        _added = [];
        _removedOnUndo = [];
    }

    public SegmentAddCommand(
        Func<SegmentTrack<TSegment>> resolveTrack,
        IReadOnlyList<TSegment> addItems,
        ISpaceHolder? higherSpaces = null,
        int? dropIndex = null)
        : this(resolveTrack, () => addItems, higherSpaces, dropIndex)
    {
    }

    public SegmentAddCommand(
        SegmentTrack<TSegment> track,
        IReadOnlyList<TSegment> addItems,
        ISpaceHolder? higherSpaces = null,
        int? dropIndex = null)
        : this(() => track, () => addItems, higherSpaces, dropIndex)
    {
    }

    public SegmentAddCommand(
        SegmentTrack<TSegment> track,
        Func<IReadOnlyList<TSegment>> resolveAddItems,
        ISpaceHolder? higherSpaces = null,
        int? dropIndex = null)
        : this(() => track, resolveAddItems, higherSpaces, dropIndex)
    {
    }

    /// <summary>
    /// Segments handed to the track by the last execute, ordered by start; undo finds them again by
    /// Id.
    /// </summary>
    IReadOnlyList<TSegment> _added;
    /// <summary>
    /// The track's own copies of the added segments, taken at undo; these can differ from _added if
    /// the track changed them. Empty until the first undo.
    /// </summary>
    IReadOnlyList<TSegment> _removedOnUndo;

    /// <summary>
    /// Start of each dropped segment keyed by Id, filled on the first execute with a drop index so
    /// a redo lands the batch at the same starts.
    /// </summary>
    Dictionary<Guid, int>? _placedStarts;

    public IReadOnlyList<TSegment> RemovedOnUndo => _removedOnUndo;

    protected override bool HasWork() => _resolveAddItems().Count > 0;

    protected override Command CreateShadowCommand()
    {
        var newTrack = _resolveTrack().CloneShallow();
        return new SegmentAddCommand<TSegment>(() => newTrack, _resolveAddItems, _higherSpaces, _dropIndex);
    }

    protected override void DoExecute()
    {
        var track = _resolveTrack();
        var resolved = _resolveAddItems();

        List<TSegment> orderedAdded;

        if (_dropIndex is null)
        {
            orderedAdded = resolved.OrderBy(s => s.Start).ToList();
        }
        else if (_placedStarts is not null)
        {
            // Items whose Id has no recorded start keep their own Start.
            orderedAdded = resolved
                .Select(s => s.WithStart(_placedStarts.TryGetValue(s.Id, out var p) ? p : s.Start))
                .OrderBy(s => s.Start)
                .ToList();
        }
        else
        {
            // First needs at least one item, and HasWork is false for an empty list. Every start
            // moves by one offset, so gaps are kept: starts 5 and 8 with drop index 20 become 20
            // and 23.
            orderedAdded = resolved.OrderBy(s => s.Start).ToList();
            var initStart = orderedAdded.First().Start;
            orderedAdded = orderedAdded
                .Select(s => s.WithStart(s.Start + _dropIndex.Value - initStart))
                .ToList();
            _placedStarts = orderedAdded.ToDictionary(s => s.Id, s => s.Start);
        }

        _added = orderedAdded;
        track.AddRange(_added, _higherSpaces);
    }

    protected override void DoUndo()
    {
        var track = _resolveTrack();
        // Ids no longer in the track are skipped, so undo removes only what is still there.
        var ids = _added.Select(segment => segment.Id).Where(track.Contains).ToList();
        _removedOnUndo = track.GetItems(ids);
        track.RemoveRange(_removedOnUndo);
    }
}
