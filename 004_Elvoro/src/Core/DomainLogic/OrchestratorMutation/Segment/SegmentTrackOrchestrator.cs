/*
 * Validates and then repositions segments on SegmentTrack instances, aligning positions to the
 * track's space grid. The snap helpers compute a target as the start of the parent space that
 * contains the requested index, plus the segment's offset inside its own first space. A distance
 * test decides when a move within one track snaps. Moves within one track are handed to track.Move
 * or MoveRange. Cross-track moves, swaps, space shifts and blank-space edits instead remove
 * segments and add the values WithStart returns, as paired do/undo steps inside
 * DomainRollback.Batch.
 */
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Utility;
using Elvoro.Core.DomainLogic.Validation.Orchestrators.Segments;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;

public static class SegmentTrackOrchestrator<TSegment>
    where TSegment : class, Support.Interfaces.Composites.ISegment<TSegment>
{
    /// <summary>
    /// Collects the spaces the segment currently covers, plus the space just left of the first one
    /// and the space just right of the last one. Snapping by distance occurs only when the parent
    /// space of newStart is none of these, so a move into a neighbouring space stays free.
    /// </summary>
    private static bool WillSnapByDistanceOccur(SegmentTrack<TSegment> track, TSegment segment, int newStart)
    {
        HalfOpenRange candidateRange = track.GetParentSpaceIndexRange(newStart);

        var segmentSpaceRanges = track.GetSpacesInIndexGrid(segment);

        // Start - 1 is the index just before the first covered space, and End, being exclusive, is
        // the first index after the last one.
        var leftNeighborSpace = track.GetParentSpaceIndexRange(segmentSpaceRanges[0].Start - 1);
        var rightNeighborSpace = track.GetParentSpaceIndexRange(segmentSpaceRanges[^1].End);

        return !segmentSpaceRanges
            .Concat([leftNeighborSpace, rightNeighborSpace])
            .Contains(candidateRange);
    }

    public static bool IsWithinFreeMoveEnvelope(SegmentTrack<TSegment> track, TSegment segment, int newStart)
        => !WillSnapByDistanceOccur(track, segment, newStart);

    public static int GetSnapIndex(
        SegmentTrack<TSegment> source,
        SegmentTrack<TSegment> destination,
        TSegment segment,
        int destinationIndex)
    {
        // Only the segment's first space sets the offset. For example, a segment starting at 13
        // whose first space begins at 10 has offset 3; if destinationIndex 27 falls in a parent
        // space starting at 20, the result is 23.
        HalfOpenRange sourceSpaceRange = source.GetSpacesInIndexGrid(segment)[0];
        int offsetInSpace = segment.Start - sourceSpaceRange.Start;

        HalfOpenRange targetSpaceRange = destination.GetParentSpaceIndexRange(destinationIndex);
        return targetSpaceRange.Start + offsetInSpace;
    }

    public static int GetSnapIndex(
        SegmentTrack<TSegment> track,
        TSegment segment,
        int destinationIndex)
        => GetSnapIndex(track, track, segment, destinationIndex);

    public static int GetSnapByDistanceIndex(
        SegmentTrack<TSegment> source,
        SegmentTrack<TSegment> destination,
        TSegment segment,
        int destinationIndex,
        bool? snap = null)
    {
        // A non-null snap forces the choice. When snap is null, snapping happens for any move
        // between tracks with different Ids, and within one track only when the distance test says
        // so.
        if (snap ?? (source.Id != destination.Id || WillSnapByDistanceOccur(source, segment, destinationIndex)))
        {
            return GetSnapIndex(source, destination, segment, destinationIndex);
        }
        return destinationIndex;
    }

    public static int GetSnapByDistanceIndex(
        SegmentTrack<TSegment> track,
        TSegment segment,
        int destinationIndex,
        bool? snap = null)
        => GetSnapByDistanceIndex(track, track, segment, destinationIndex, snap);

    public static void MoveSegmentWithinTrack(
        SegmentTrack<TSegment> track,
        TSegment segment,
        int newStart,
        bool? snap = null,
        ISpaceHolder? higherSpaces = null)
    {
        SegmentTrackOrchestratorRules<TSegment>
            .CanMoveSegmentWithinTrack(track, segment, newStart, snap, higherSpaces)
            .ThrowIfFail();

        int snapIndex = GetSnapByDistanceIndex(track, segment, newStart, snap);
        track.Move(segment, snapIndex, higherSpaces);
    }

    public static void MoveSegmentRangeWithinTrack(
        SegmentTrack<TSegment> track,
        IReadOnlyList<TSegment> segments,
        int newStart,
        ISpaceHolder? higherSpaces = null)
    {
        // Sorting into a new list makes segments[0] the earliest segment, which both the rules
        // check and the snap rely on; the caller's list is left as it was.
        segments = segments.OrderBy(b => b.Start).ToList();

        SegmentTrackOrchestratorRules<TSegment>
            .CanMoveSegmentRangeWithinTrack(track, segments, newStart, higherSpaces)
            .ThrowIfFail();

        // The snap is computed from the earliest segment alone, and the whole group is passed to
        // MoveRange with that start.
        int snapIndex = GetSnapIndex(track, segments[0], newStart);
        track.MoveRange(segments, snapIndex, higherSpaces);
    }

    public static void MoveSegmentRangeBetweenTracks(
        SegmentTrack<TSegment> source,
        SegmentTrack<TSegment> destination,
        IReadOnlyList<TSegment> segments,
        int newStart,
        ISpaceHolder? higherSpaces = null)
    {
        segments = segments.OrderBy(b => b.Start).ToList();

        SegmentTrackOrchestratorRules<TSegment>
            .CanMoveSegmentRangeBetweenTracks(source, destination, segments, newStart, higherSpaces)
            .ThrowIfFail();

        TSegment firstSegment = segments[0];

        // Only the first segment is snapped, and its shift is applied to all of them, which keeps
        // their spacing. If the first moves from 13 to 23, delta is 10 and a segment at 18 lands
        // at 28.
        newStart = GetSnapIndex(source, destination, firstSegment, newStart);

        int delta = newStart - firstSegment.Start;

        List<TSegment> newSegments = [.. segments.Select(s => s.WithStart(s.Start + delta))];

        DomainRollback.Batch(rb =>
        {
            // The originals leave the source before the shifted values are added to the
            // destination, and each step carries its inverse.
            rb.Do(
                @do: () => source.RemoveRange(segments),
                undo: () => source.AddRange(segments)
            );

            rb.Do(
                @do: () => destination.AddRange(newSegments),
                undo: () => destination.RemoveRange(newSegments)
            );
        });
    }

    public static void SwapSegments(
        SegmentTrack<TSegment> track,
        TSegment segmentA,
        TSegment segmentB,
        ISpaceHolder? higherSpaces = null)
    {
        SegmentTrackOrchestratorRules<TSegment>
            .CanSwapSegments(track, segmentA, segmentB, higherSpaces)
            .ThrowIfFail();


        // Each segment is snapped into the parent space that holds the other segment's start,
        // keeping its own offset there.
        int indexA = GetSnapIndex(track, segmentA, segmentB.Start);
        int indexB = GetSnapIndex(track, segmentB, segmentA.Start);

        TSegment swappedA = segmentA.WithStart(indexA);
        TSegment swappedB = segmentB.WithStart(indexB);

        DomainRollback.Batch(rb =>
        {
            // Both originals are removed before either swapped value is added, so neither addition
            // meets a segment still sitting at its old place.
            rb.Do(
                @do: () => track.RemoveRange([segmentA, segmentB]),
                undo: () => track.AddRange([segmentA, segmentB]));

            rb.Do(
                @do: () => track.AddRange([swappedA, swappedB]),
                undo: () => track.RemoveRange([swappedA, swappedB]));
        });
    }

    public static void SwapSegments(
        SegmentTrack<TSegment> trackA,
        SegmentTrack<TSegment> trackB,
        TSegment segmentA,
        TSegment segmentB,
        ISpaceHolder? higherSpaces = null)
    {
        SegmentTrackOrchestratorRules<TSegment>
            .CanSwapSegments(trackA, trackB, segmentA, segmentB, higherSpaces)
            .ThrowIfFail();
            
        // Each segment is snapped from its own track into the other track's grid, so swappedB is
        // positioned for trackA and swappedA for trackB.
        int indexA = GetSnapIndex(trackA, trackB, segmentA, segmentB.Start);
        int indexB = GetSnapIndex(trackB, trackA, segmentB, segmentA.Start);

        TSegment swappedA = segmentA.WithStart(indexA);
        TSegment swappedB = segmentB.WithStart(indexB);

        DomainRollback.Batch(rb =>
        {
            // Replace puts each swapped value in place of the original it displaces, and the undo
            // replaces it back.
            rb.Do(
                    @do: () => trackA.Replace(segmentA, swappedB),
                    undo: () => trackA.Replace(swappedB, segmentA));

            rb.Do(
                    @do: () => trackB.Replace(segmentB, swappedA),
                    undo: () => trackB.Replace(swappedA, segmentB));
        });
    }

    /// <summary>
    /// Records its steps on the caller's rollback stack instead of opening its own batch, so a
    /// multi-track shift runs every track inside one batch. The close and open steps call the
    /// public blank-space helpers, and each of those runs its own rules check and a nested batch.
    /// </summary>
    private static void ShiftSpacesCore(
        SegmentTrack<TSegment> track,
        HalfOpenRange spaceRange,
        int toSpaceIndex,
        DomainRollback.RollbackStack rb)
    {
        // 1. TRANSFORM: Convert Space Source to Index Source
        HalfOpenRange indexRange = track.SpaceRangeToIndexRange(spaceRange);

        // 2. TRANSFORM: Target Gap -> Item Slot
        // We calculate the Order Index (Math). 
        // (We reuse the MoveUtils math you already have to determine the order shift)
        int trueDropIndex = MoveUtils.GetShiftDropIndex(spaceRange, toSpaceIndex);

        // 3. POSITION: Get the resolved Space View
        // "What space currently occupies this order index?"
        HalfOpenRange targetTyped = track.GetSpaceIndexRange(trueDropIndex);
        // Step order matters. Segments are lifted out before the source space is closed, and the
        // new space is then opened at trueDropIndex. The shifted segments are added only after
        // that, so the blank-space shifts never carry the moved segments along with the rest.
        int destinationStart = targetTyped.Start;

        // 4. DELTA: The true shift in positions required
        int delta = destinationStart - indexRange.Start;

        // ---------------------------------------------------------------
        // EXECUTE ON INDEX SOURCE (Strict Item Mode)
        // ---------------------------------------------------------------

        // A. Extract Items
        var segments = track.GetSegmentsFullyInside(indexRange).ToList();

        // B. Prepare Transform
        var movedSegments = segments
            .Select(s => s.WithStart(s.Start + delta))
            .ToList();

        // Calculate where to open the new hole (Insertion point)
        HalfOpenRange addRange = new HalfOpenRange(trueDropIndex, spaceRange.Length);

        // ---------------------------------------------------------------
        // COMMIT & ROLLBACK
        // ---------------------------------------------------------------

        // Step 1: ERASE
        rb.Do(
            @do: () => track.RemoveRange(segments), // Strict Item Mode
            undo: () => track.AddRange(segments)
        );

        // Step 2: CLOSE (Index Gap)
        rb.Do(
            @do: () => RemoveBlankSpace(track, spaceRange),
            undo: () => AddBlankSpace(track, spaceRange) // Inverse: Insert at Space Start
        );

        // Step 3: OPEN (Index Space)
        rb.Do(
            @do: () => AddBlankSpace(track, addRange),
            undo: () => RemoveBlankSpace(track, addRange)
        );

        // Step 4: INJECT
        rb.Do(
            @do: () => track.AddRange(movedSegments), // Direct Index Write
            undo: () => track.RemoveRange(movedSegments)
        );
    }

    /// <summary>
    /// The rules check runs once before the batch opens, so a failure throws before any segment
    /// moves.
    /// </summary>
    public static void ShiftSpaces(
        SegmentTrack<TSegment> track,
        HalfOpenRange spaceRange,
        int toSpaceIndex,
        ISpaceHolder? higherSpaces = null,
        bool higherMoves = false)
    {
        SegmentTrackOrchestratorRules<TSegment>.CanShiftSpaces(track, spaceRange, toSpaceIndex, higherSpaces, higherMoves)
            .ThrowIfFail();

        DomainRollback.Batch(rb =>
        {
            ShiftSpacesCore(track, spaceRange, toSpaceIndex, rb);
        });
    }

    /// <summary>
    /// Every track is shifted by the same spaceRange and toSpaceIndex, in list order, inside one
    /// shared batch after a single rules check over all tracks.
    /// </summary>
    public static void ShiftSpaces(
        IReadOnlyList<SegmentTrack<TSegment>> tracks,
        HalfOpenRange spaceRange,
        int toSpaceIndex,
        ISpaceHolder? higherSpaces = null,
        bool higherMoves = false)
    {
        SegmentTrackOrchestratorRules<TSegment>.CanShiftSpaces(tracks, spaceRange, toSpaceIndex, higherSpaces, higherMoves)
            .ThrowIfFail();

        DomainRollback.Batch(rb =>
        {
            foreach (var track in tracks)
            {
                ShiftSpacesCore(track, spaceRange, toSpaceIndex, rb);
            }
        });
    }

    /// <summary>
    /// Opening blank space moves every segment that starts at or after the space's index start to
    /// the right by the space's index length.
    /// </summary>
    public static void AddBlankSpace(
        SegmentTrack<TSegment> track,
        HalfOpenRange spaceRange)
    {
        SegmentTrackOrchestratorRules<TSegment>
            .CanAddBlankSpace(track, spaceRange)
            .ThrowIfFail();

        ApplyBlankSpaceDelta(track, spaceRange, delta: 1);
    }

    /// <summary>
    /// Removing blank space moves the same set of segments to the left by that length.
    /// </summary>
    public static void RemoveBlankSpace(
        SegmentTrack<TSegment> track,
        HalfOpenRange spaceRange)
    {
        SegmentTrackOrchestratorRules<TSegment>
            .CanRemoveBlankSpace(track, spaceRange)
            .ThrowIfFail();

        ApplyBlankSpaceDelta(track, spaceRange, delta: -1);
    }

    private static void ApplyBlankSpaceDelta(
        SegmentTrack<TSegment> track,
        HalfOpenRange spaceRange,
        int delta)
    {
        // The space range is converted to index units. If it maps to an index range starting at 40
        // with Length 10, a segment at 50 goes to 60 when space is added and to 40 when it is
        // removed, while a segment at 30 stays put.
        HalfOpenRange blankRange = track.SpaceRangeToIndexRange(spaceRange);

        // The >= test includes a segment that starts exactly at the range start.
        var segments = track.Items
            .Where(s => s.Start >= blankRange.Start).ToList();

        var newSegments = segments
            .Select(s => s.WithStart(s.Start + delta * blankRange.Length))
            .ToList();

        // All affected originals are removed before their WithStart values are added, so no
        // shifted value is added while an original still sits where it lands.
        DomainRollback.Batch(rb =>
        {
            rb.Do(
                @do: () => track.RemoveRange(segments),
                undo: () => track.AddRange(segments));

            rb.Do(
                @do: () => track.AddRange(newSegments),
                undo: () => track.RemoveRange(newSegments));
        });
    }
}
