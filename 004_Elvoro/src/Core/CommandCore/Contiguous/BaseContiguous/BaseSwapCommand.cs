/*
 * Swaps a contiguous range of items in a source track with a contiguous range in a destination
 * track, as an undoable command. Tracks come from resolver delegates and items are held by Id, so
 * ValidateResolution must look up the four range-end items before HasWork or Swap run, because
 * those read the items through null-forgiving access. Swap calls the track's own SwapRanges when
 * both tracks share an Id, and otherwise calls the orchestrator's SwapBetweenTracks with the
 * optional rules. Undo looks each range up on the opposite side, since after a cross-track swap
 * each range lives in the other track.
 */
using System;
using System.Linq;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Contiguous.BaseContiguous
{
    /// <summary>
    /// Base swap command for same-track or cross-track swaps.
    /// </summary>
    public class BaseSwapCommand<TTrack, TItem> : Command where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
                          where TItem : class, IUnique
    {
        /// <summary>
        /// Resolved on every use rather than stored, so each step sees whichever track instance the
        /// delegate yields at that moment.
        /// </summary>
        private readonly Func<TTrack> _resolveSourceTrack;
        private readonly Func<TTrack> _resolveDestinationTrack;
        private readonly Guid _fromSourceItemId;
        private readonly Guid _toSourceItemId;
        private readonly Guid _fromDestinationItemId;
        private readonly Guid _toDestinationItemId;
        /// <summary>
        /// Passed only to cross-track swaps and may be null.
        /// </summary>
        private readonly IContiguousTrackRules<TTrack, TItem>? _rules;
        /// <summary>
        /// Set by ValidateResolution and reassigned by DoUndo; HasWork and Swap read these without
        /// null checks.
        /// </summary>
        private TItem? _fromSourceItem;
        private TItem? _fromDestinationItem;
        private TItem? _toSourceItem;
        private TItem? _toDestinationItem;

        public BaseSwapCommand(
            Func<TTrack> resolveSourceTrack,
            Func<TTrack> resolveDestinationTrack,
            Guid fromSourceItemId,
            Guid toSourceItemId,
            Guid fromDestinationItemId,
            Guid toDestinationItemId,
            IContiguousTrackRules<TTrack, TItem>? rules)
        {
            _resolveSourceTrack = resolveSourceTrack;
            _resolveDestinationTrack = resolveDestinationTrack;
            _fromSourceItemId = fromSourceItemId;
            _toSourceItemId = toSourceItemId;
            _fromDestinationItemId = fromDestinationItemId;
            _toDestinationItemId = toDestinationItemId;
            _rules = rules;
        }
        /// <summary>
        /// Item objects are reduced to their Ids and each track is wrapped in a delegate returning
        /// the given instance, so later steps look the items up again by Id.
        /// </summary>
        public BaseSwapCommand(TTrack sourceTrack, TTrack destinationTrack, TItem fromSourceItem, TItem toSourceItem, TItem fromDestinationItem, TItem toDestinationItem, IContiguousTrackRules<TTrack, TItem>? rules)
            : this(() => sourceTrack, () => destinationTrack, fromSourceItem.Id, toSourceItem.Id, fromDestinationItem.Id, toDestinationItem.Id, rules)
        { }
        /// <summary>
        /// Each range starts and ends at the same item, so itemA is swapped with itemB inside one
        /// track.
        /// </summary>
        public BaseSwapCommand(TTrack track, TItem itemA, TItem itemB, IContiguousTrackRules<TTrack, TItem>? rules)
            : this(() => track, () => track, itemA.Id, itemA.Id, itemB.Id, itemB.Id, rules)
        { }
        public BaseSwapCommand(TTrack fromTrack, TTrack toTrack, TItem itemA, TItem itemB, IContiguousTrackRules<TTrack, TItem>? rules)
            : this(() => fromTrack, () => toTrack, itemA.Id, itemA.Id, itemB.Id, itemB.Id, rules)
        { }
        public BaseSwapCommand(TTrack track, TItem fromItemA, TItem toItemA, TItem fromItemB, TItem toItemB, IContiguousTrackRules<TTrack, TItem>? rules)
            : this(() => track, () => track, fromItemA.Id, toItemA.Id, fromItemB.Id, toItemB.Id, rules)
        { }
        public BaseSwapCommand(
            Func<TTrack> resolveTrack,
            Guid itemAId,
            Guid itemBId,
            IContiguousTrackRules<TTrack, TItem>? rules) : this(resolveTrack, resolveTrack, itemAId, itemAId, itemBId, itemBId, rules)
        { }
        public BaseSwapCommand(
            Func<TTrack> resolveSourceTrack,
            Func<TTrack> resolveDestinationTrack,
            Guid itemAId,
            Guid itemBId,
            IContiguousTrackRules<TTrack, TItem>? rules)
            : this(resolveSourceTrack, resolveDestinationTrack, itemAId, itemAId, itemBId, itemBId, rules)
        { }
        public BaseSwapCommand(
            Func<TTrack> resolveTrack,
            Guid fromSourceItemId,
            Guid toSourceItemId,
            Guid fromDestinationItemId,
            Guid toDestinationItemId,
            IContiguousTrackRules<TTrack, TItem>? rules)
            : this(resolveTrack, resolveTrack, fromSourceItemId, toSourceItemId, fromDestinationItemId, toDestinationItemId, rules)
        { }

        protected override Command CreateShadowCommand()
        {
            // Clone the tracks to create shadow tracks for the shadow command.
            var shadowOriginalSource = _resolveSourceTrack().CloneShallow();
            var shadowOriginalDestination = _resolveDestinationTrack().CloneShallow();
            // Ids and rules are passed on unchanged, and the lambdas capture the clones, so every
            // resolution in the shadow command returns the same cloned pair of tracks.
            return new BaseSwapCommand<TTrack, TItem>(
                () => shadowOriginalSource,
                () => shadowOriginalDestination,
                _fromSourceItemId,
                _toSourceItemId,
                _fromDestinationItemId,
                _toDestinationItemId,
                _rules
            );
        }
        protected override void ValidateResolution()
        {
            var source = _resolveSourceTrack();
            var destination = _resolveDestinationTrack();
            // Source-range ends are looked up in the source track and destination-range ends in
            // the destination track.
            _fromSourceItem = source.GetById(_fromSourceItemId);
            _toSourceItem = source.GetById(_toSourceItemId);
            _fromDestinationItem = destination.GetById(_fromDestinationItemId);
            _toDestinationItem = destination.GetById(_toDestinationItemId);
        }
        protected override bool HasWork()
        {
            var source = _resolveSourceTrack();
            var destination = _resolveDestinationTrack();
            var srcRange = source.GetItemsBetween(_fromSourceItem!, _toSourceItem!);
            var dstRange = destination.GetItemsBetween(_fromDestinationItem!, _toDestinationItem!);
            // different ranges always have work
            if (srcRange.Count != dstRange.Count) return true;
            // With equal lengths the ranges are compared by Id in order. For example, swapping an
            // item with itself gives two one-item ranges holding the same Id, so there is no work.
            return srcRange.Where((t, i) => t.Id != dstRange[i].Id).Any();
        }
        private void Swap(TTrack src, TTrack dst)
        {
            // Comparing Ids rather than references treats two resolutions of a track with one Id
            // as a single track, so they take the in-track range swap.
            if (src.Id == dst.Id)
                src.SwapRanges(_fromSourceItem!, _toSourceItem!, _fromDestinationItem!, _toDestinationItem!);
            else
                BaseContiguousOrchestrator<TTrack, TItem>.SwapBetweenTracks(src, dst, _fromSourceItem!, _toSourceItem!, _fromDestinationItem!, _toDestinationItem!, _rules);
        }
        protected override void DoExecute()
        {
            Swap(_resolveSourceTrack(), _resolveDestinationTrack());
        }
        protected override void DoUndo()
        {
            var source = _resolveSourceTrack();
            var destination = _resolveDestinationTrack();
            // After execution the source range sits in the destination track and the destination
            // range in the source track, so each Id is searched on the opposite side. Passing
            // destination first then swaps the ranges back. For a same-track swap both sides are
            // one track and the lookups still find the items.
            _fromSourceItem = destination.GetById(_fromSourceItemId);
            _toSourceItem = destination.GetById(_toSourceItemId);
            _fromDestinationItem = source.GetById(_fromDestinationItemId);
            _toDestinationItem = source.GetById(_toDestinationItemId);
            Swap(destination, source);
        }
    }
}
