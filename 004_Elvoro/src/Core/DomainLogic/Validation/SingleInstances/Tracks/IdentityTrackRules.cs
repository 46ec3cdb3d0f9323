/*
 * Checks whether edits to an IdentityTrack are allowed, returning a ValidateResult instead of
 * throwing. Most checks go straight to the matching UniqueListRules method. Add, AddRange, Insert
 * and InsertRange first run a capacity check against the track's Extent and then the uniqueness
 * rule, inside BatchValidate.Run. There the first failing check ends the batch and its result is
 * returned, and any exception becomes a failed result.
 */
using System.Collections.Generic;

using Elvoro.Core.DomainLogic.Validation.SingleInstances.BaseTypes;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks
{
    /// <summary>
    /// TItem must be a reference type implementing IUnique; the class holds no state, so every
    /// method depends only on its arguments.
    /// </summary>
    public static class IdentityTrackRules<TItem> where TItem : class, IUnique
    {
        public static ValidateResult CanGetRange(IdentityTrack<TItem> track, HalfOpenRange range) =>
            UniqueListRules<TItem>.CanGetRange(track, range);

        public static ValidateResult CanGetItems(IdentityTrack<TItem> track, IEnumerable<TItem> items) =>
            UniqueListRules<TItem>.CanGetItems(track, items);

        public static ValidateResult CanAdd(IdentityTrack<TItem> track, TItem item) =>
            BatchValidate.Run(vb =>
            {
                // The capacity check runs first, so a full track fails without the uniqueness rule
                // ever being called. Example: Count 10, Extent 10, adding 1 gives 11, which fails.
                vb.Check(() => ValidateBoundedAdd(track, addCount: 1, removeCount: 0));
                vb.Check(() => UniqueListRules<TItem>.CanAdd(track, item));
            });

        public static ValidateResult CanRemove(IdentityTrack<TItem> track, TItem item) =>
            UniqueListRules<TItem>.CanRemove(track, item);

        public static ValidateResult CanReplace(IdentityTrack<TItem> track, TItem replaceItem, TItem newItem) =>
            UniqueListRules<TItem>.CanReplace(track, replaceItem, newItem);

        public static ValidateResult CanAddRange(IdentityTrack<TItem> track, IReadOnlyList<TItem> items) =>
            BatchValidate.Run(vb =>
            {
                // items.Count is read inside the lambda, so a null list throws there, and Run
                // turns that into an "Unexpected validation error" failure rather than an
                // exception.
                vb.Check(() => ValidateBoundedAdd(track, addCount: items.Count, removeCount: 0));
                vb.Check(() => UniqueListRules<TItem>.CanAddRange(track, items));
            });

        public static ValidateResult CanRemoveRange(IdentityTrack<TItem> track, IReadOnlyList<TItem> items) =>
            UniqueListRules<TItem>.CanRemoveRange((IReadOnlyUniqueList<TItem>)track, items);

        public static ValidateResult CanInsert(IdentityTrack<TItem> track, int index, TItem item) =>
            BatchValidate.Run(vb =>
            {
                vb.Check(() => ValidateBoundedAdd(track, addCount: 1, removeCount: 0));
                vb.Check(() => UniqueListRules<TItem>.CanInsert(track, index, item));
            });

        public static ValidateResult CanMove(IdentityTrack<TItem> track, int oldIndex, int newIndex) =>
            UniqueListRules<TItem>.CanMove((IReadOnlyUniqueList<TItem>)track, oldIndex, newIndex);

        public static ValidateResult CanRemoveAt(IdentityTrack<TItem> track, int index) =>
            UniqueListRules<TItem>.CanRemoveAt(track, index);

        public static ValidateResult CanInsertRange(IdentityTrack<TItem> track, int index, IReadOnlyList<TItem> items) =>
            BatchValidate.Run(vb =>
            {
                // Only the number of items matters for capacity, so the insert index is checked by
                // UniqueListRules alone.
                vb.Check(() => ValidateBoundedAdd(track, addCount: items.Count, removeCount: 0));
                vb.Check(() => UniqueListRules<TItem>.CanInsertRange(track, index, items));
            });

        public static ValidateResult CanRemoveRange(IdentityTrack<TItem> track, HalfOpenRange range) =>
            UniqueListRules<TItem>.CanRemoveRange((IReadOnlyUniqueList<TItem>)track, range);

        public static ValidateResult CanMoveRange(IdentityTrack<TItem> track, HalfOpenRange range, int dropIndex) =>
            UniqueListRules<TItem>.CanMoveRange((IReadOnlyUniqueList<TItem>)track, range, dropIndex);

        public static ValidateResult CanSwapRanges(IdentityTrack<TItem> track, HalfOpenRange a, HalfOpenRange b) =>
            UniqueListRules<TItem>.CanSwapRanges((IReadOnlyUniqueList<TItem>)track, a, b);

        public static ValidateResult CanMove(IdentityTrack<TItem> track, TItem item, int newIndex) =>
            UniqueListRules<TItem>.CanMove((IReadOnlyUniqueList<TItem>)track, item, newIndex);

        public static ValidateResult CanMoveRange(IdentityTrack<TItem> track, TItem fromItem, TItem toItem, int newIndex) =>
            UniqueListRules<TItem>.CanMoveRange((IReadOnlyUniqueList<TItem>)track, fromItem, toItem, newIndex);

        public static ValidateResult CanSwapRanges(IdentityTrack<TItem> track, TItem fromAItem, TItem toAItem, TItem fromBItem, TItem toBItem) =>
            UniqueListRules<TItem>.CanSwapRanges((IReadOnlyUniqueList<TItem>)track, fromAItem, toAItem, fromBItem, toBItem);

        /// <summary>
        /// Every call in this class passes removeCount 0, so only additions are weighed against the
        /// limit.
        /// </summary>
        private static ValidateResult ValidateBoundedAdd(
          IdentityTrack<TItem> track, int addCount, int removeCount)
        {
            int resulting = track.Count - removeCount + addCount;
            // The test is strictly greater, so filling the track exactly to Extent passes.
            // Example: Count 8 plus 2 gives 10, which passes with Extent 10, while plus 3 gives 11
            // and fails.
            if (resulting > track.Extent)
                return ValidateResult.Fail("Adding item causes new track to exceed max allowed track length.");

            return ValidateResult.Ok();
        }
    }
}
