/*
 * Keeps segments ordered by start position on an index ruler and divides that ruler into
 * fixed-length spaces of SpaceLength indexes, answering position queries and mapping index ranges
 * onto space numbers. Lookups go to SpatialEngine, keyed on each segment's own Start, and grid
 * conversions go to SpacingEngine with SpaceLength. Every add, remove, replace or move is first
 * checked by SegmentTrackRules, which throws on failure, before the base track is changed. Reflow
 * re-sorts by start and drops the cached Spaces list so it is rebuilt on the next read. Moves are
 * done as a remove plus an add inside a rollback batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Attributes;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Engines;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Utility;
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.Support.Interfaces.Policies;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.Structures.Tracks
{

    [VisibleName("Segment Track")]
    [VisibleDescription("A track that holds segments where each segment has a defined start and is offset from the next by a fixed, configurable amount. The track also has a configured index ruler with a fixed length. This length is used to calculate how many spaces are in the track, and each space as a range by index on the ruler. Segments cannot be added that fit in the index length on their own.")]
    public class SegmentTrack<TSegment> : BaseTrack<SegmentTrack<TSegment>, TSegment>, ISpaceHolder
        where TSegment : class, ISegment<TSegment>
    {
        /// <summary>
        /// Cache of each segment's space-grid range, in segment order; null means it is stale, and
        /// Reflow resets it.
        /// </summary>
        private IReadOnlyList<HalfOpenRange>? _spaces;

        private SegmentTrack(int spaceLength, UniqueList<TSegment> storage, Guid id, IItemResizePolicy<SegmentTrack<TSegment>, TSegment> itemResizePolicy, ITrackPositionPolicy<SegmentTrack<TSegment>, TSegment> trackPositionPolicy, ITrackExtentPolicy<SegmentTrack<TSegment>, TSegment> trackExtentPolicy)
            : base(storage, id, itemResizePolicy, trackPositionPolicy, trackExtentPolicy)
        {
            // SpaceLength sets the size of every space on the ruler, so it must be positive; zero
            // or a negative value throws before Reflow runs.
            if (spaceLength <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(spaceLength), "SpaceLength must be greater than zero.");
            }
            SpaceLength = spaceLength;
            // Reflow sorts storage by start before the check below, because that check treats the
            // last item as the one that starts latest.
            Reflow();
            if (Storage.Count > 0)
            {
                // The latest-starting segment must end within Extent; a segment ending past the
                // configured extent makes construction fail.
                if (Extent < Storage[Storage.Count - 1].End)
                {
                    throw new InvalidObjectCreation("Configured extent cannot exceed space length.");
                }
            }
        }

        /// <summary>
        /// Starts with empty storage and a fresh Id, so the extent check in the private constructor
        /// finds no segments.
        /// </summary>
        public SegmentTrack(int spaceLength, IItemResizePolicy<SegmentTrack<TSegment>, TSegment> itemResizePolicy, ITrackPositionPolicy<SegmentTrack<TSegment>, TSegment> trackPositionPolicy, ITrackExtentPolicy<SegmentTrack<TSegment>, TSegment> trackExtentPolicy)
            : this(spaceLength, new(), Guid.NewGuid(), itemResizePolicy, trackPositionPolicy, trackExtentPolicy)
        { }

        protected override SegmentTrack<TSegment> TypedThis => this;

        public int SpaceLength { get; }

        /// <summary>
        /// Built lazily on first read, one grid range per segment in the current order, and reused
        /// until Reflow clears it.
        /// </summary>
        public IReadOnlyList<HalfOpenRange> Spaces => _spaces ??= Items.Select(GetSpaceGridRange).ToList();

        public HalfOpenRange GetSegmentsSpan()
        {
            // An empty track reports the empty range (0, 0) rather than failing on Items[0].
            if (Items.Count == 0) return new(0, 0);
            var firstSegment = Items[0];
            var lastSegment = Items[Items.Count - 1];
            // Runs from the first segment's start to the last segment's end as (start, length);
            // segments [2,5) and [8,12) give (2, 10), with the gap included.
            return new(firstSegment.Start, lastSegment.End - firstSegment.Start);
        }

        public override SegmentTrack<TSegment> CloneShallow()
        {
            // The clone keeps this track's Id and policies but starts with empty storage.
            SegmentTrack<TSegment> clone = new(SpaceLength, new(), Id, ItemResizePolicy, TrackPositionPolicy, TrackExtentPolicy);
            // Bounds are copied before the items go in, so AddRange validates the shallow copies
            // against a clone that already carries this track's bounds.
            clone.AdoptBounds(this);
            clone.AddRange(Storage.CloneShallow().Items);
            return clone;
        }

        
        /// <summary>
        /// Key for the SpatialEngine lookups; segments carry their own start, so no position table
        /// is needed.
        /// </summary>
        private static int GetStart(TSegment segment) => segment.Start;

        public sealed override void Reflow()
        {
            // Keeps storage ordered by start, the order in which items are handed to the
            // SpatialEngine queries; the cached spaces are dropped because they follow item order.
            Storage.Sort((a, b) => a.Start.CompareTo(b.Start));
            _spaces = null;
        }

        public HalfOpenRange GetRangeBetween(TSegment segmentA, TSegment segmentB)
        {
            var segments = GetItemsBetween(segmentA, segmentB);
            // The length runs from the first returned segment's start to the last one's end, so
            // any gaps between them are counted.
            return new(segments[0].Start, segments[segments.Count - 1].End - segments[0].Start);
        }

        public TSegment? GetByStart(int startIndex)
        {
            var segment = SpatialEngine<TSegment>.GetItemContainingIndex(Items, GetStart, startIndex);
            // A containing segment is returned only when it starts exactly at startIndex; an index
            // in the middle of a segment gives null.
            if (segment is null || segment.Start != startIndex) return default;
            return segment;
        }

        public TSegment? GetSegmentContainingIndex(int index)
            => SpatialEngine<TSegment>.GetItemContainingIndex(Storage.Items, GetStart, index);

        public TSegment? GetSegmentOwningIndex(int index)
            => SpatialEngine<TSegment>.GetItemInSpace(Storage.Items, GetStart, index, SpaceLength);

        public IEnumerable<TSegment> GetSegmentsOverlapping(HalfOpenRange range, IEnumerable<Guid>? ignoreIds = null)
            => SpatialEngine<TSegment>.GetItemsOverlapping(Storage.Items, GetStart, range, ignoreIds, segment => segment.Id);

        public IEnumerable<TSegment> GetSegmentsFullyInside(HalfOpenRange range, IEnumerable<Guid>? ignoreIds = null)
            => SpatialEngine<TSegment>.GetItemsFullyInside(Storage.Items, GetStart, range, ignoreIds, segment => segment.Id);

        public bool RangeContainsOnlyWholeSegments(HalfOpenRange range)
            => SpatialEngine<TSegment>.RangeContainsOnlyWholeItems(Storage.Items, GetStart, range);

        public bool IndexIntersectsSegment(int index)
            => SpatialEngine<TSegment>.IndexIntersectsRange(Storage.Items, GetStart, index);

        public TSegment? GetPrevious(TSegment segment)
        {
            // A segment this track does not hold throws rather than producing a neighbour for a
            // position it never had.
            if (!Storage.Contains(segment))
                throw new ArgumentException("Segment not found in track.", nameof(segment));
            return SpatialEngine<TSegment>.GetPreviousItem(Storage.Items, GetStart, segment);
        }

        public TSegment? GetNext(TSegment segment)
        {
            if (!Storage.Contains(segment))
                throw new ArgumentException("Segment not found in track.", nameof(segment));
            return SpatialEngine<TSegment>.GetNextItem(Storage.Items, GetStart, segment);
        }

        public IReadOnlyList<TSegment> GetAllNext(TSegment segment)
        {
            if (!Storage.Contains(segment))
                throw new ArgumentException("Segment not found in track.", nameof(segment));
            return SpatialEngine<TSegment>.GetItemsAfter(Storage.Items, GetStart, segment);
        }

        public int GapAfter(TSegment segment)
        {
            if (!Storage.Contains(segment))
                throw new ArgumentException("Segment not found in track.", nameof(segment));

            var rawGap = SpatialEngine<TSegment>.GapAfterItem(Storage.Items, GetStart, segment);
            // GapAfterItem reports a missing next segment as int.MaxValue; the gap is then
            // measured to Extent, so Extent 100 and a last segment ending at 90 gives 10.
            if (rawGap == int.MaxValue) return Extent - segment.End; // Return gap to END of track if no more segments.
            return rawGap; // Gap between end of 'segment' and the start of the next in the list.
        }

        public IReadOnlyList<HalfOpenRange> GetSpacesInIndexGrid(HalfOpenRange segment) => SpacingEngine
            .GetItemSpaces(segment, SpaceLength);

        public IReadOnlyList<HalfOpenRange> GetSpacesInIndexGrid(TSegment segment) => GetSpacesInIndexGrid(segment.Range);

        public HalfOpenRange GetSpaceBoundsInIndexGrid(HalfOpenRange segment) => SpacingEngine
            .GetItemSpaceBounds(segment, SpaceLength);

        public HalfOpenRange GetSpaceBoundsInIndexGrid(TSegment segment) => GetSpaceBoundsInIndexGrid(segment.Range);

        public HalfOpenRange SpaceRangeToIndexRange(HalfOpenRange spaceRange) => SpacingEngine
            .SpaceRangeToIndexRange(spaceRange, SpaceLength);

        public HalfOpenRange GetParentSpaceIndexRange(int worldIndex) => SpacingEngine
            .GetParentSpaceIndexRange(worldIndex, SpaceLength);

        /// <summary>
        /// Get the coord range (start, length) of a space in terms of indexes.
        /// </summary>
        public HalfOpenRange GetSpaceIndexRange(int spaceIndex) => SpacingEngine
            .GetSpaceIndexRange(spaceIndex, SpaceLength);

        public int GetSpaceIndex(int worldIndex) => SpacingEngine
            .GetParentSpaceCoord(worldIndex, SpaceLength);

        public HalfOpenRange GetSpaceGridRange(HalfOpenRange segment)
        {
            int startIndex = GetSpaceIndex(segment.Start);
            // End is exclusive, so End - 1 is the last index covered; counting spaces from first
            // to last inclusive gives the length. If index 3 lies in space 0 and index 8 in space
            // 2, a segment [3, 9) maps to (0, 3).
            int endIndex = GetSpaceIndex(segment.End - 1);
            return new(startIndex, endIndex - startIndex + 1);
        }

        public HalfOpenRange GetSpaceGridRange(TSegment segment) => GetSpaceGridRange(segment.Range);

        public bool SpaceCrossesSpace(IEnumerable<HalfOpenRange> spaces) => spaces
            .Any(space => SpatialEngine<HalfOpenRange>.SpaceCrossesSpace(space, Spaces));

        /// <summary>
        /// Segments are first turned into their space-grid ranges, so the comparison is made in
        /// spaces, not indexes.
        /// </summary>
        public bool SpaceCrossesSpace(IEnumerable<TSegment> spaces) => SpaceCrossesSpace(spaces.Select(GetSpaceGridRange));

        public bool IndexIntersectsSpace(int spaceIndex) => SpatialEngine<HalfOpenRange>.IndexIntersectsRange(Spaces, range => range.Start, spaceIndex);

        // -------------- Add/remove/replace ---------------

        public void Add(TSegment segment, ISpaceHolder? higherSpaces)
        {
            // The rules receive higherSpaces along with the segment; the single-argument override
            // passes null.
            SegmentTrackRules<TSegment>.CanAdd(this, segment, higherSpaces).ThrowIfFail();
            base.Add(segment);
        }
        public override void Add(TSegment segment) => Add(segment, null);

        public override void Remove(TSegment segment)
        {
            SegmentTrackRules<TSegment>.CanRemove(this, segment).ThrowIfFail();
            base.Remove(segment);
        }

        public void Replace(TSegment replaceSegment, TSegment newSegment, ISpaceHolder? higherSpaces)
        {
            SegmentTrackRules<TSegment>.CanReplace(this, replaceSegment, newSegment, higherSpaces).ThrowIfFail();
            base.Replace(replaceSegment, newSegment);
        }
        public override void Replace(TSegment replaceSegment, TSegment newSegment) => Replace(replaceSegment, newSegment, null);

        public void AddRange(IReadOnlyList<TSegment> items, ISpaceHolder? higherSpaces)
        {
            SegmentTrackRules<TSegment>.CanAddRange(this, items, higherSpaces).ThrowIfFail();
            base.AddRange(items);
        }
        public override void AddRange(IReadOnlyList<TSegment> items) => AddRange(items, null);

        public override void RemoveRange(IReadOnlyList<TSegment> items)
        {
            SegmentTrackRules<TSegment>.CanRemoveRange(this, items).ThrowIfFail();
            base.RemoveRange(items);
        }

        public void Move(TSegment segment, int newStart, ISpaceHolder? higherSpaces)
        {
            SegmentTrackRules<TSegment>.CanMove(this, segment, newStart, higherSpaces).ThrowIfFail();
            // The old segment is removed with re-adding it registered as the undo step, then the
            // value from WithStart is added, so a failing add inside the batch can restore the
            // original.
            DomainRollback.Batch(rollback =>
            {
                rollback.Do(
                    () => Remove(segment),
                    () => Add(segment));
                Add(segment.WithStart(newStart));
            });

        }

        public void MoveRange(IEnumerable<TSegment> segments, int newStart, ISpaceHolder? higherSpaces)
        {
            // Sorting by start makes sorted[0] the earliest segment, which sets the shift for all
            // of them.
            var sorted = segments.OrderBy(s => s.Start).ToList();
            SegmentTrackRules<TSegment>.CanMoveRange(this, sorted, newStart, higherSpaces).ThrowIfFail();
            // Every segment shifts by the same delta, keeping their spacing; starts 4 and 10 moved
            // to 20 give delta 16 and new starts 20 and 26.
            int delta = newStart - sorted[0].Start;
            var newSegments = sorted.Select(s => s.WithStart(s.Start + delta)).ToList();

            DomainRollback.Batch(rollback =>
            {
                // Same pattern as Move: the originals are removed with re-adding them as the undo,
                // and then the shifted copies are added.
                rollback.Do(
                    () => RemoveRange(sorted),
                    () => AddRange(sorted));
                AddRange(newSegments);
            });
        }

    }
}
