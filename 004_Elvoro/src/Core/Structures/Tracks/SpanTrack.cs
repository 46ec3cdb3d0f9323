/*
 * Holds spans that have a length but no stored position and lays them end to end in storage order,
 * so each span's start is the sum of the lengths before it. Reflow recomputes those starts into an
 * index-ordered list and a per-span dictionary, along with the total SpanLength, and clears the
 * cached Spaces. Every method here that changes storage directly calls Reflow afterwards, and each
 * mutation is first checked by SpanTrackRules, which throws on failure. Position queries go
 * through SpatialEngine, keyed on the computed starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Attributes;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Engines;
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.Support.Interfaces.Policies;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.Structures.Tracks
{
    [VisibleName("Span Track")]
    public class SpanTrack<TSpan> : BaseTrack<SpanTrack<TSpan>, TSpan>,
        IUniqueList<TSpan>, IReadOnlyUniqueList<TSpan>,
        ISpaceHolder
        where TSpan : class, ISpan
    {
        /// <summary>
        /// Cached (start, length) ranges of the spans in storage order; null means Reflow has run
        /// since it was last built.
        /// </summary>
        private IReadOnlyList<HalfOpenRange>? _spaces;
        /// <summary>
        /// Start of the span at each storage index, filled by Reflow.
        /// </summary>
        private readonly List<int> _startOf = new();
        /// <summary>
        /// The same starts keyed by span, for lookups that begin from a span instead of its index.
        /// </summary>
        private readonly Dictionary<TSpan, int> _startOfDict = new();

        private SpanTrack(int spaceLength, UniqueList<TSpan> storage, Guid id, IItemResizePolicy<SpanTrack<TSpan>, TSpan> itemResizePolicy, ITrackPositionPolicy<SpanTrack<TSpan>, TSpan> trackPositionPolicy, ITrackExtentPolicy<SpanTrack<TSpan>, TSpan> trackExtentPolicy)
            : base(storage, id, itemResizePolicy, trackPositionPolicy, trackExtentPolicy)
        {
            if (spaceLength <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(spaceLength), "SpaceLength must be greater than zero.");
            }
            SpaceLength = spaceLength;
            // Reflow must run before the check, since SpanLength is computed there.
            Reflow();
            // The spans laid end to end must fit inside the configured extent, or construction
            // throws.
            if (Extent < SpanLength)
            {
                throw new InvalidObjectCreation("Configured extent cannot be less than held span length.");
            }
        }

        public SpanTrack(int spaceLength, IItemResizePolicy<SpanTrack<TSpan>, TSpan> itemResizePolicy, ITrackPositionPolicy<SpanTrack<TSpan>, TSpan> trackPositionPolicy, ITrackExtentPolicy<SpanTrack<TSpan>, TSpan> trackExtentPolicy)
            : this(spaceLength, new(), Guid.NewGuid(), itemResizePolicy, trackPositionPolicy, trackExtentPolicy)
        { }

        protected override SpanTrack<TSpan> TypedThis => this;

        public int SpaceLength { get; }

        /// <summary>
        /// Each entry is a span's own (start, length) on the ruler, built lazily and reused until
        /// Reflow clears it.
        /// </summary>
        public IReadOnlyList<HalfOpenRange> Spaces => _spaces ??= Storage.Items.Select(GetRangeOf).ToList();

        /// <summary>
        /// Throws KeyNotFoundException for a span missing from the dictionary, so this works only
        /// for held spans after Reflow.
        /// </summary>
        private int GetStart(TSpan span) => _startOfDict[span];

        

        public sealed override void Reflow()
        {
            _startOf.Clear();
            _startOfDict.Clear();

            // Starts accumulate from zero; lengths 3, 5 and 2 give starts 0, 3 and 8 and a
            // SpanLength of 10.
            int running = 0;
            foreach (var span in Storage.Items)
            {
                _startOf.Add(running);
                // Dictionary.Add throws on a repeated key, so this relies on storage holding each
                // span once.
                _startOfDict.Add(span, running);
                running += span.Length;
            }
            SpanLength = running;
            _spaces = null;
        }

        public int SpanLength { get; private set; }

        public override SpanTrack<TSpan> CloneShallow()
        {
            // The copied storage goes straight into the constructor, whose Reflow rebuilds the
            // starts; the add rules are not run on these items.
            SpanTrack<TSpan> clone = new(SpaceLength, Storage.CloneShallow(), Id, ItemResizePolicy, TrackPositionPolicy, TrackExtentPolicy);
            clone.AdoptBounds(this);
            return clone;
        }

        public void Sort(Comparison<TSpan> comparison)
        {
            Storage.Sort(comparison);
            // Starts depend wholly on order, so any reorder must be followed by Reflow.
            Reflow();
        }

        public bool RangeContainsOnlyWholeSpans(HalfOpenRange range) => SpatialEngine<TSpan>.RangeContainsOnlyWholeItems(Storage.Items, GetStart, range);

        public bool IndexIntersectsSpan(int index) => SpatialEngine<TSpan>.IndexIntersectsRange(Storage.Items, GetStart, index);

        internal TSpan? GetPrevious(TSpan span)
        {
            if (!Storage.Contains(span))
                throw new ArgumentException("Span not found in track.", nameof(span));
            return SpatialEngine<TSpan>.GetPreviousItem(Storage.Items, GetStart, span);
        }

        internal TSpan? GetNext(TSpan span)
        {
            if (!Storage.Contains(span))
                throw new ArgumentException("Span not found in track.", nameof(span));
            return SpatialEngine<TSpan>.GetNextItem(Storage.Items, GetStart, span);
        }

 
        private HalfOpenRange GetRangeOf(int index)
        {
            // Checks the index before reading both the start list and storage, so a bad index
            // gives this argument error rather than a failure from either.
            if (index < 0 || index >= Storage.Count)
                throw new ArgumentOutOfRangeException(nameof(index), "Index must be between 0 and the number of spans in the track.");
            return new(_startOf[index], Storage[index].Length);
        }

        public HalfOpenRange GetRangeOf(TSpan span)
        {
            // A negative result from IndexOf means the span is not held, and it is turned into an
            // ArgumentException.
            int index = IndexOf(span);
            if (index >= 0) return GetRangeOf(index);
            throw new ArgumentException("Span not found in track.", nameof(span));
        }

        public bool IndexIntersectsSpace(int index) => SpatialEngine<HalfOpenRange>.IndexIntersectsRange(Spaces, range => range.Start, index);

        public bool SpaceCrossesSpace(IEnumerable<HalfOpenRange> spaces) => spaces
            .Any(space => SpatialEngine<HalfOpenRange>.SpaceCrossesSpace(space, Spaces));

        public bool SpaceCrossesSpace(IEnumerable<TSpan> spaces)
            => SpaceCrossesSpace(spaces.Select(GetRangeOf));

        // ----------------- Add/remove/replace --------------------
        public override void Add(TSpan span)
        {
            SpanTrackRules<TSpan>.CanAdd(this, span).ThrowIfFail();
            base.Add(span);
        }

        public override void Remove(TSpan span)
        {
            SpanTrackRules<TSpan>.CanRemove(this, span).ThrowIfFail();
            base.Remove(span);
        }

        public override void Replace(TSpan replaceItem, TSpan newSpan)
        {
            SpanTrackRules<TSpan>.CanReplace(this, replaceItem, newSpan).ThrowIfFail();
            base.Replace(replaceItem, newSpan);
        }

        public override void AddRange(IReadOnlyList<TSpan> spans)
        {
            SpanTrackRules<TSpan>.CanAddRange(this, spans).ThrowIfFail();
            base.AddRange(spans);
        }

        public override void RemoveRange(IReadOnlyList<TSpan> spans)
        {
            SpanTrackRules<TSpan>.CanRemoveRange(this, spans).ThrowIfFail();
            base.RemoveRange(spans);
        }

        public void Insert(int index, TSpan span)
        {
            SpanTrackRules<TSpan>.CanInsert(this, index, span).ThrowIfFail();
            // Index-based edits go straight to storage rather than through the base track, so
            // Reflow is called here to recompute the starts.
            Storage.Insert(index, span);
            Reflow();
        }

        public void Move(int oldIndex, int newIndex)
        {
            SpanTrackRules<TSpan>.CanMove(this, oldIndex, newIndex).ThrowIfFail();
            Storage.Move(oldIndex, newIndex);
            Reflow();
        }

        public void RemoveAt(int index)
        {
            SpanTrackRules<TSpan>.CanRemoveAt(this, index).ThrowIfFail();
            Storage.RemoveAt(index);
            Reflow();
        }

        public void InsertRange(int index, IReadOnlyList<TSpan> spans)
        {
            SpanTrackRules<TSpan>.CanInsertRange(this, index, spans).ThrowIfFail();
            Storage.InsertRange(index, spans);
            Reflow();
        }

        public void RemoveRange(HalfOpenRange range)
        {
            SpanTrackRules<TSpan>.CanRemoveRange(this, range).ThrowIfFail();
            Storage.RemoveRange(range);
            Reflow();
        }

        public void MoveRange(HalfOpenRange range, int newIndex)
        {
            SpanTrackRules<TSpan>.CanMoveRange(this, range, newIndex).ThrowIfFail();
            Storage.MoveRange(range, newIndex);
            Reflow();
        }

        public void SwapRanges(HalfOpenRange a, HalfOpenRange b)
        {
            SpanTrackRules<TSpan>.CanSwapRanges(this, a, b).ThrowIfFail();
            Storage.SwapRanges(a, b);
            Reflow();
        }

        public void Move(TSpan item, int newIndex)
        {
            SpanTrackRules<TSpan>.CanMove(this, item, newIndex).ThrowIfFail();
            Storage.Move(item, newIndex);
            Reflow();
        }

        public void MoveRange(TSpan fromItem, TSpan toItem, int newIndex)
        {
            SpanTrackRules<TSpan>.CanMoveRange(this, fromItem, toItem, newIndex).ThrowIfFail();
            Storage.MoveRange(fromItem, toItem, newIndex);
            Reflow();
        }

        public void SwapRanges(TSpan fromAItem, TSpan toAItem, TSpan fromBItem, TSpan toBItem)
        {
            SpanTrackRules<TSpan>.CanSwapRanges(this, fromAItem, toAItem, fromBItem, toBItem).ThrowIfFail();
            // The item pairs are turned into storage index ranges first, because the storage swap
            // takes list positions.
            Storage.SwapRanges(GetStorageItemsRange(fromAItem, toAItem), GetStorageItemsRange(fromBItem, toBItem));
            Reflow();
        }
    }
}
