/*
 * Moves segments, found by Id, to a new start, either within one track or from a source track to a
 * destination track, and moves them back on undo. Execute sorts the segments by start and keeps
 * the earliest start as the target for undo. Source and destination count as one track when their
 * Ids match. That test picks between the single-segment, same-track range and between-tracks
 * orchestrator calls. Both tracks are resolved through delegates, so a shadow command can redirect
 * them to shallow clones.
 */
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.CommandCore.Segment;

public class SegmentMoveCommand<TSegment> : Command where TSegment : class, ISegment<TSegment>
{
    private readonly Func<SegmentTrack<TSegment>> _resolveSource;
    private readonly Func<SegmentTrack<TSegment>> _resolveDestination;
    private readonly IReadOnlyList<Guid> _segmentIds;
    private readonly int _newStart;
    private readonly ISpaceHolder? _higherSpaces;

    public SegmentMoveCommand(Func<SegmentTrack<TSegment>> resolveSource,
        Func<SegmentTrack<TSegment>> resolveDestination,
        IReadOnlyList<Guid> segmentIds, int newStart,
        ISpaceHolder? higherSpaces = null)
    {
        _resolveSource = resolveSource;
        _resolveDestination = resolveDestination;
        _segmentIds = segmentIds;
        _newStart = newStart;
        _higherSpaces = higherSpaces;
    }

    public SegmentMoveCommand(SegmentTrack<TSegment> source, SegmentTrack<TSegment> destination,
        IReadOnlyList<TSegment> segments, int newStart, ISpaceHolder? higherSpaces = null)
        : this(() => source, () => destination, segments.Select(s => s.Id).ToList(), newStart, higherSpaces)
    { }

    public SegmentMoveCommand(SegmentTrack<TSegment> track, IReadOnlyList<TSegment> segments,
        int newStart, ISpaceHolder? higherSpaces = null)
        : this(() => track, () => track, segments.Select(s => s.Id).ToList(), newStart, higherSpaces)
    { }

    public SegmentMoveCommand(Func<SegmentTrack<TSegment>> resolveTrack, IReadOnlyList<Guid> segmentIds,
        int newStart, ISpaceHolder? higherSpaces = null)
        : this(resolveTrack, resolveTrack, segmentIds, newStart, higherSpaces)
    { }

    protected override Command CreateShadowCommand()
    {
        var source = _resolveSource();
        var destination = _resolveDestination();
        var newSource = source.CloneShallow();
        // When both sides resolve to the same track Id, one clone serves both, so the shadow still
        // takes the same-track path.
        var newDestination = destination.Id == source.Id ? newSource : destination.CloneShallow();
        return new SegmentMoveCommand<TSegment>(() => newSource, () => newDestination, _segmentIds, _newStart, _higherSpaces);
    }

    protected override void ValidateResolution()
    {
        _resolveDestination();
        _resolveSource().GetItems(_segmentIds); // resolve hard if missing
    }

    protected override bool HasWork() => _segmentIds.Count > 0;
    /// <summary>
    /// Earliest start of the moved segments, set by execute. Segments at 10 and 14 moved to 30 give
    /// 10, and undo moves the range back to 10.
    /// </summary>
    int _initStart;

    protected override void DoExecute()
    {
        var source = _resolveSource();
        var destination = _resolveDestination();
        var toMove = source.GetItems(_segmentIds).OrderBy(s => s.Start).ToList();
        // Indexing the first item needs at least one resolved segment; HasWork is false when no
        // Ids are given.
        _initStart = toMove[0].Start;

        if (destination.Id == source.Id)
        {
            if (toMove.Count == 1)
                SegmentTrackOrchestrator<TSegment>.MoveSegmentWithinTrack(source, toMove[0], _newStart, null, _higherSpaces);
            else
                SegmentTrackOrchestrator<TSegment>.MoveSegmentRangeWithinTrack(source, toMove, _newStart, _higherSpaces);
        }
        else
        {
            SegmentTrackOrchestrator<TSegment>.MoveSegmentRangeBetweenTracks(source, destination, toMove, _newStart, _higherSpaces);
        }
    }

    protected override void DoUndo()
    {
        var source = _resolveSource();
        var destination = _resolveDestination();

        // Only Ids still on the destination are moved back; if none remain, undo leaves both
        // tracks as they are.
        var toMergeIds = _segmentIds.Where(destination.Contains).ToList();
        if (toMergeIds.Count == 0) return;

        var toMove = destination.GetItems(toMergeIds).OrderBy(s => s.Start).ToList();

        if (destination.Id == source.Id)
        {
            // For the single-segment case, undo passes false where execute passed null.
            if (toMove.Count == 1)
                SegmentTrackOrchestrator<TSegment>.MoveSegmentWithinTrack(source, toMove[0], _initStart, false, _higherSpaces);
            else
                SegmentTrackOrchestrator<TSegment>.MoveSegmentRangeWithinTrack(source, toMove, _initStart, _higherSpaces);
        }
        else
        {
            // Destination and source trade places here, so the segments return to the source track
            // at their earlier start.
            SegmentTrackOrchestrator<TSegment>.MoveSegmentRangeBetweenTracks(destination, source, toMove, _initStart, _higherSpaces);
        }
    }
}
