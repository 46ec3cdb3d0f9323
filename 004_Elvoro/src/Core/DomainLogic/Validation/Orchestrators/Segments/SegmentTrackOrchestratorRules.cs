using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Core.DomainLogic.Validation.Orchestrators.Segments;

/// <summary>
/// Umbrella class that aggregates per-track validation (delegates to SegmentTrackRules) to orchestrator-level operations.
/// </summary>
public static class SegmentTrackOrchestratorRules<TSegment> where TSegment : class, ISegment<TSegment> {
    /// <summary>Validation for moving a segment within the same track. The target start is snapped before the move is checked.</summary>
    public static ValidateResult CanMoveSegmentWithinTrack(SegmentTrack<TSegment> track, TSegment segment, int newStart, bool? snap = null, ISpaceHolder higherSpaces = null) {
        // The target start is snapped before validation, so the rules judge the position the move
        // would actually use rather than the raw request.
        newStart = SegmentTrackOrchestrator<TSegment>.GetSnapByDistanceIndex(track, segment, newStart, snap);
        return SegmentTrackRules<TSegment>.CanMove(track, segment, newStart, higherSpaces);
    }

    /// <summary>
    /// Validation for moving a set of already-existing segments within the same track. The segments are
    /// ordered by start and the new start is snapped for the first of them.
    /// </summary>
    public static ValidateResult CanMoveSegmentRangeWithinTrack(SegmentTrack<TSegment> track, IReadOnlyList<TSegment> segments, int newStart, ISpaceHolder higherSpaces = null) {
        // Sorting first makes segments[0] the earliest segment, which is the one the snap and the
        // range move are anchored to.
        segments = [.. segments.OrderBy(b => b.Start)];
        // Checked after sorting only because indexing segments[0] below needs at least one
        // element; an empty input never reaches the snap.
        if (segments.Count == 0) {
            return ValidateResult.Fail("Moved segments cannot be empty.");
        }

        newStart = SegmentTrackOrchestrator<TSegment>.GetSnapIndex(track, segments[0], newStart);
        return SegmentTrackRules<TSegment>.CanMoveRange(track, segments, newStart, higherSpaces);
    }

    /// <summary>
    /// Validation for moving one existing segment between two tracks (Remove at source + Add at destination).
    /// Both tracks must have the same SpaceLength.
    /// </summary>
    public static ValidateResult CanMoveSegmentBetweenTracks(SegmentTrack<TSegment> source, SegmentTrack<TSegment> destination, TSegment segment, int destinationIndex, ISpaceHolder higherSpaces = null) {
        if (destination.Id == source.Id) {
            return ValidateResult.Fail("Use MoveWithinTrack for same-track moves.");
        }

        if (source.SpaceLength != destination.SpaceLength) {
            return ValidateResult.Fail("Cannot move segments between tracks with different space lengths.");
        }

        // This snap overload takes both tracks, so the destination index is resolved against the
        // destination layout before CanAdd sees it.
        destinationIndex = SegmentTrackOrchestrator<TSegment>.GetSnapIndex(source, destination, segment, destinationIndex);
        // Then stops at the first failure, so a segment that cannot leave the source is never
        // checked against the destination.
        return
            SegmentTrackRules<TSegment>.CanRemove(source, segment)
            .Then(() => SegmentTrackRules<TSegment>.CanAdd(destination, segment.WithStart(destinationIndex), higherSpaces));
    }

    /// <summary>
    /// Validation for moving a range of existing segments from one track to another. Space lengths must
    /// match. The segments must be removable from <paramref name="source"/> and, shifted so the first one
    /// lands on the snapped start, addable to <paramref name="destination"/>.
    /// </summary>
    public static ValidateResult CanMoveSegmentRangeBetweenTracks(SegmentTrack<TSegment> source, SegmentTrack<TSegment> destination, IReadOnlyList<TSegment> segments, int newStart, ISpaceHolder higherSpaces = null) {
        if (destination.Id == source.Id) {
            return ValidateResult.Fail("Use MoveWithinTrack for same-track moves.");
        }

        if (source.SpaceLength != destination.SpaceLength) {
            return ValidateResult.Fail("Cannot move segments between tracks with different space lengths.");
        }

        if (segments.Count == 0) {
            return ValidateResult.Fail("Moved segments cannot be empty.");
        }

        // Sorting happens after the empty check here, so segments[0] is always the earliest start.
        segments = [.. segments.OrderBy(b => b.Start)];
        var firstSegment = segments[0];
        newStart = SegmentTrackOrchestrator<TSegment>.GetSnapIndex(source, destination, firstSegment, newStart);
        // Every segment moves by the same delta, keeping gaps. Example: starts 4 and 10 with a
        // snapped start of 6 give delta 2 and new starts 6 and 12.
        var delta = newStart - firstSegment.Start;
        var newSegments = segments.Select(s => s.WithStart(s.Start + delta)).ToList();

        // BatchValidate collects both checks, so a refusal can report the removal and the
        // insertion problems together.
        return BatchValidate.Run(vb => {
            vb.Check(() => SegmentTrackRules<TSegment>.CanRemoveRange(source, segments));
            vb.Check(() => SegmentTrackRules<TSegment>.CanAddRange(destination, newSegments, higherSpaces));
        });
    }

    /// <summary>Validation for swapping two existing segments within one track.</summary>
    public static ValidateResult CanSwapSegments(SegmentTrack<TSegment> track, TSegment segmentA, TSegment segmentB, ISpaceHolder higherSpaces = null) {
        // Swapping a segment with itself is refused before any snapping or cloning is done.
        if (segmentA.Id == segmentB.Id) {
            return ValidateResult.Fail("Cannot swap segments with same ID.");
        }

        return BatchValidate.Run(vb => {
            vb.Check(() => SegmentTrackRules<TSegment>.CanRemoveRange(track, [segmentA, segmentB]));
            // Each segment takes the other's start, snapped for its own length, so unequal lengths
            // can still land on valid boundaries.
            var newStartA = SegmentTrackOrchestrator<TSegment>.GetSnapIndex(track, segmentA, segmentB.Start);
            var newStartB = SegmentTrackOrchestrator<TSegment>.GetSnapIndex(track, segmentB, segmentA.Start);
            // The shadow clone lets both originals be removed before the swapped copies are added,
            // so they are not judged as overlapping their own old positions.
            var shadow = track.CloneShallow();
            shadow.RemoveRange([segmentA, segmentB]);
            vb.Check(() => SegmentTrackRules<TSegment>.CanAddRange(shadow, [segmentA.WithStart(newStartA), segmentB.WithStart(newStartB)], higherSpaces));
        });
    }

    /// <summary>Validation for swapping two existing segments between two tracks.</summary>
    public static ValidateResult CanSwapSegments(SegmentTrack<TSegment> trackA, SegmentTrack<TSegment> trackB, TSegment segmentA, TSegment segmentB, ISpaceHolder higherSpaces = null) {
        if (trackA.Id == trackB.Id) {
            return ValidateResult.Fail("Cannot swap segments within the same track.");
        }

        if (trackA.SpaceLength != trackB.SpaceLength) {
            return ValidateResult.Fail("Cannot swap segments from tracks with different space count.");
        }

        if (segmentA.Id == segmentB.Id) {
            return ValidateResult.Fail("Cannot swap segments with same ID.");
        }

        return BatchValidate.Run(vb => {
            // Both removals are checked separately because each segment lives on a different
            // track.
            vb.Check(() => SegmentTrackRules<TSegment>.CanRemove(trackA, segmentA));
            vb.Check(() => SegmentTrackRules<TSegment>.CanRemove(trackB, segmentB));
            var newStartA = SegmentTrackOrchestrator<TSegment>.GetSnapIndex(trackA, trackB, segmentA, segmentB.Start);
            var newStartB = SegmentTrackOrchestrator<TSegment>.GetSnapIndex(trackB, trackA, segmentB, segmentA.Start);
            // CanReplace judges B's copy in A's slot with A's segment taken out, so the old
            // occupant does not count as an overlap.
            vb.Check(() => SegmentTrackRules<TSegment>.CanReplace(trackA, segmentA, segmentB.WithStart(newStartB), higherSpaces));
            vb.Check(() => SegmentTrackRules<TSegment>.CanReplace(trackB, segmentB, segmentA.WithStart(newStartA), higherSpaces));
        });
    }

    /// <summary>
    /// Validation for moving an existing space range. Does NOT expand the range to resolve partial
    /// segment coverage — a source range that cuts a segment is rejected.
    /// </summary>
    public static ValidateResult CanShiftSpaces(SegmentTrack<TSegment> track, HalfOpenRange spaceRange, int toSpaceIndex, ISpaceHolder higherSpaces = null, bool higherMoves = false) {
        // moveRange is in grid units while spaceRange and toSpaceIndex are in space units; the
        // checks below mix the two on purpose.
        var moveRange = track.SpaceRangeToIndexRange(spaceRange);
        var dropIndex = Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators.MoveUtils.GetShiftDropIndex(spaceRange, toSpaceIndex);
        var newStart = track.GetSpaceIndexRange(dropIndex).Start;

        if (!track.ExtentRange.Contains(moveRange)) {
            return ValidateResult.Fail("Move range must be contained within the track.");
        }

        if (!track.ExtentRange.Contains(newStart)) {
            return ValidateResult.Fail("Destination index is out of bounds.");
        }

        // Dropping inside the range being moved has no defined result, so it is refused in space
        // units.
        if (spaceRange.Contains(toSpaceIndex)) {
            return ValidateResult.Fail("Destination index cannot overlap the source range.");
        }

        if (!track.RangeContainsOnlyWholeSegments(moveRange)) {
            // What you move is either fully the selected space or not at all.
            return ValidateResult.Fail("Source space range must contain only whole segments.");
        }

        // Destination index boundary check: newStart must resolve to a real boundary after source
        // removal. Rejects drop targets that would land the moved range's start in the middle of a segment.
        var segmentsAfterRemoval = track.Items
            .Where(segment => !moveRange.Contains(segment.Range))
            .ToList();
        // Positions are mapped into the post-removal layout. Example: moveRange [4,8) shifts a
        // segment at 10 to 6; newStart 7 with length 3 lands inside it and fails.
        var intersectsSegment = segmentsAfterRemoval.Any(segment => {
            // On removal, segments after the range shift left by moveRange.Length; those before stay.
            // A new start must sit on a boundary in the resulting layout, not be inside any segment's span.
            var segmentStart = segment.Start >= moveRange.End ? segment.Start - moveRange.Length : segment.Start;
            // Strict inequalities keep a start equal to a segment's start or end valid, since both
            // are boundaries.
            return segmentStart < newStart && newStart < segmentStart + segment.Length;
        });
        if (intersectsSegment) {
            return ValidateResult.Fail("Destination index must resolve to a segment boundary after source removal.");
        }

        if (higherSpaces is not null) {
            // Track-local grid indices are shifted by the track's start to line up with the higher
            // level's coordinates; a track without a start is taken as starting at 0.
            var higherOffset = track.Start ?? 0;
            if (higherMoves) {
                // Let a higher level move the shifting space instead of this track moving segments.
                // The grid-space form of the source range must be covered by whole higher-level spaces;
                // the destination must not intersect any higher-level space at all.
                var sourceGridRange = track.GetSpaceGridRange(moveRange.Shift(higherOffset));
                var destinationHostIndex = track.GetSpaceIndex(track.GetSpaceIndexRange(dropIndex).Start + higherOffset);
                if (!higherSpaces.RangeCoversWholeSpaces(sourceGridRange)) {
                    return ValidateResult.Fail("Source space range must not contain any partial segments at higher level.");
                }
                if (higherSpaces.IndexIntersectsSpace(destinationHostIndex)) {
                    return ValidateResult.Fail("Destination index must not intersect any existing ranges at higher level.");
                }
            } else {
                // The union spans both the source and its landing place, the only area whose
                // segments change position.
                var spaceUnionStart = Math.Min(moveRange.Start, newStart);
                var spaceUnionEnd = Math.Max(moveRange.End, newStart + moveRange.Length);
                var spaceUnionRange = new HalfOpenRange(spaceUnionStart, spaceUnionEnd - spaceUnionStart);

                // This track moves segments to fit the shifting space. Walk every segment overlapping the
                // space union and verify it stays fully covered by an owned higher-level space after the move.
                var segmentsInUnion = track.GetSegmentsOverlapping(spaceUnionRange).ToList();
                // With no segment in the union nothing moves, so the higher level cannot be
                // broken.
                if (segmentsInUnion.Count == 0) {
                    return ValidateResult.Ok();
                }

                // Segments inside the source range move by the net delta; the other segments in the union
                // shift by the source length in the opposite direction of the move.
                var belowDelta = newStart - moveRange.Start;
                // Moving forward pulls the segments in between back by the source length; moving
                // backward pushes them forward by it.
                var aboveDelta = toSpaceIndex > spaceRange.Start ? -moveRange.Length : moveRange.Length;
                foreach (var segment in segmentsInUnion) {
                    // Only segments wholly inside the source ride along with it; the whole-segment
                    // check above means none are cut.
                    var delta = moveRange.Contains(segment.Range) ? belowDelta : aboveDelta;
                    var shiftedSegment = segment.WithStart(segment.Start + delta);
                    var segmentSpan = track.GetSpaceGridRange(shiftedSegment.Range.Shift(higherOffset));
                    if (!higherSpaces.IsFullyCoveredByOwnedSpace(segmentSpan)) {
                        return ValidateResult.Fail("Move causes a scene to not be fully covered by exactly one space owned in a higher space.");
                    }
                }
            }
        }

        return ValidateResult.Ok();
    }

    /// <summary>
    /// Multi-track lockstep overload: the tracks must be distinct and share one space length; each track is
    /// then validated with the same arguments.
    /// </summary>
    public static ValidateResult CanShiftSpaces(IReadOnlyList<SegmentTrack<TSegment>> tracks, HalfOpenRange spaceRange, int toSpaceIndex, ISpaceHolder higherSpaces = null, bool higherMoves = false) {
        if (tracks.Count == 0) {
            return ValidateResult.Ok();
        }

        // Distinct uses each track's default equality, so the same track listed twice is refused
        // rather than shifted twice.
        if (tracks.Distinct().Count() != tracks.Count) {
            return ValidateResult.Fail("Tracks must not contain duplicates.");
        }

        var firstLength = tracks[0].SpaceLength;
        if (tracks.Any(t => t.SpaceLength != firstLength)) {
            return ValidateResult.Fail("Tracks must have the same space length.");
        }

        return BatchValidate.Run(vb => {
            foreach (var track in tracks) {
                // Every track gets the same space arguments so the tracks stay in lockstep;
                // BatchValidate gathers every failing track.
                vb.Check(() => SegmentTrackOrchestratorRules<TSegment>.CanShiftSpaces(track, spaceRange, toSpaceIndex, higherSpaces, higherMoves));
            }
        });
    }

    /// <summary>Validation for adding blank space within a track (shift segments at/after insertIndex by the added length).</summary>
    public static ValidateResult CanAddBlankSpace(SegmentTrack<TSegment> track, HalfOpenRange spaceRange) {
        // The start is converted to a grid index before the bounds and cut checks, which work in
        // grid units.
        var insertIndex = track.GetSpaceIndexRange(spaceRange.Start).Start;
        if (!track.ExtentRange.Contains(insertIndex)) {
            return ValidateResult.Fail("Space range start not within the track bounds");
        }
        if (track.IndexIntersectsSegment(insertIndex)) {
            return ValidateResult.Fail("Inserted space must not cut off a segment.");
        }

        // Example: 2 spaces on a track with SpaceLength 4 insert 8 grid units.
        var addLength = spaceRange.Length * track.SpaceLength;
        // Inserting addLength grid units of blank space requires room for them before the track end.
        if (insertIndex + addLength > track.ExtentRange.End) {
            return ValidateResult.Fail("Space range would cause segments to extend past track end.");
        }

        // Check that no segments would extend past the track end after shifting.
        var segmentsAfterInsertion = track.Items.Where(s => s.Start >= insertIndex).ToList();
        // With no segment at or after the insert point nothing shifts, and the room check above
        // has already passed.
        if (segmentsAfterInsertion.Count == 0) {
            return ValidateResult.Ok();
        }

        // Only the furthest end matters, since every later segment shifts by the same addLength.
        var maxEndAfterShift = segmentsAfterInsertion.Max(s => s.End + addLength);
        if (maxEndAfterShift > track.ExtentRange.End) {
            return ValidateResult.Fail("Space range would cause segments to extend past track end.");
        }

        return ValidateResult.Ok();
    }

    /// <summary>
    /// Validation for removing blank space: the range must lie within the track's grid-unit extent and
    /// must not overlap any existing segment.
    /// </summary>
    public static ValidateResult CanRemoveBlankSpace(SegmentTrack<TSegment> track, HalfOpenRange spaceRange) {
        // Bounds and overlap are checked in grid units, so spaceRange is converted first.
        var gridRange = track.SpaceRangeToIndexRange(spaceRange);
        if (!track.ExtentRange.Contains(gridRange)) {
            return ValidateResult.Fail("Space range is outside the track bounds.");
        }

        if (track.GetSegmentsOverlapping(gridRange).Any()) {
            return ValidateResult.Fail("Blank space remove range overlaps existing segments.");
        }

        return ValidateResult.Ok();
    }
}
