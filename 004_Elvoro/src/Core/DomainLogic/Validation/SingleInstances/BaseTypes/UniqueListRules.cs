/*
 * Validation rules for a list whose items carry Id values. Each public rule inspects the list and
 * its arguments without changing anything, and returns a ValidateResult: Ok, or Fail with a
 * message. Index and range checks delegate to ListValidation. Item rules build on one another:
 * CanRemove and CanGetItems reuse CanGetItem, CanAddRange and CanInsert reuse CanAdd, and
 * CanInsertRange reuses CanAddRange. Rules that combine several checks run them through
 * BatchValidate.Run.
 */
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.DomainLogic.Validation.SingleInstances.BaseTypes
{
	/// <summary>
	/// Generic over any reference type with an Id, so each item type gets its own set of these
	/// static rules.
	/// </summary>
	public static class UniqueListRules<T> where T : class, IUnique
	{
		/// <summary>
		/// Compares the distinct Id count with the item count. For Ids [a, b, a], there are 2
		/// distinct Ids against 3 items, so the rule fails. An empty list passes.
		/// </summary>
		public static ValidateResult AllUnique(IReadOnlyList<T> items)
		{
			if (items.Select(b => b.Id).Distinct().Count() != items.Count)
				return ValidateResult.Fail("Items must not contain duplicate IDs.");

			return ValidateResult.Ok();
		}

		/// <summary>
		/// Fails only on Guid.Empty; any other Guid passes.
		/// </summary>
		public static ValidateResult ValidId(Guid id)
		{
			if (id == Guid.Empty)
				return ValidateResult.Fail("Invalid empty ID given.");
			return ValidateResult.Ok();
		}

        /// <summary>
        /// Wraps ListValidation's bool result in a ValidateResult that names the rejected index.
        /// </summary>
        private static ValidateResult ValidExistingIndex(int count, int index)
        {
            if (!ListValidation.ValidExistingIndex(count, index))
                return ValidateResult.Fail($"Index out of range: {index}");
            return ValidateResult.Ok();
        }

        /// <summary>
        /// Uses the list's current Count as the bound for an index of an existing element.
        /// </summary>
        public static ValidateResult ValidExistingIndex(IReadOnlyUniqueList<T> uniqueList, int index) => ValidExistingIndex(uniqueList.Count, index);
        
        /// <summary>
        /// Insert-position counterpart of ValidExistingIndex. The bound comes from
        /// ListValidation.ValidInsertIndex, not from the existing-index rule.
        /// </summary>
        private static ValidateResult ValidInsertIndex(int count, int index)
        {
            if (!ListValidation.ValidInsertIndex(count, index))
                return ValidateResult.Fail($"Index out of range: {index}");
            return ValidateResult.Ok();
        }

        public static ValidateResult ValidInsertIndex(IReadOnlyUniqueList<T> uniqueList, int index) => ValidInsertIndex(uniqueList.Count, index);
				
        /// <summary>
        /// The range is checked against the current Count by ListValidation.IsValidRange.
        /// </summary>
        public static ValidateResult CanGetRange(IReadOnlyUniqueList<T> uniqueList, HalfOpenRange range)
        {
            if (!ListValidation.IsValidRange(range, uniqueList.Count))
                return ValidateResult.Fail("Range out of bounds.");

            return ValidateResult.Ok();
        }

        /// <summary>
        /// Membership is decided by the list's own Contains. The failure message names the missing
        /// item's Id.
        /// </summary>
        public static ValidateResult CanGetItem(IReadOnlyUniqueList<T> uniqueList, T item)
        {
            if (!uniqueList.Contains(item))
                return ValidateResult.Fail($"Item {item.Id} not found in uniqueList.");
            return ValidateResult.Ok();
        }

        /// <summary>
        /// Runs one CanGetItem check per item, so each missing item gets its own check rather than
        /// one combined test.
        /// </summary>
        public static ValidateResult CanGetItems(IReadOnlyUniqueList<T> uniqueList, IEnumerable<T> items)
        {
            return BatchValidate.Run(vb =>
            {
                foreach (var item in items)
                    vb.Check(() => CanGetItem(uniqueList, item));
            });
        }

        /// <summary>
        /// The duplicate test comes first; only an item not already in the list goes on to the
        /// empty-Id check.
        /// </summary>
        public static ValidateResult CanAdd(IReadOnlyUniqueList<T> uniqueList, T item)
        {
            if (uniqueList.Contains(item))
                return ValidateResult.Fail($"Duplicate ID: {item.Id}");

            return ValidId(item.Id);
        }

        /// <summary>
        /// Removing an item needs only that the item is in the list.
        /// </summary>
        public static ValidateResult CanRemove(IReadOnlyUniqueList<T> uniqueList, T item) => CanGetItem(uniqueList, item);

        /// <summary>
        /// Replacing an item with one that has the same Id is allowed even though the list already
        /// contains it. Any other newItem that is already in the list is rejected before the batch
        /// runs.
        /// </summary>
        public static ValidateResult CanReplace(IReadOnlyUniqueList<T> uniqueList, T replaceItem, T newItem)
        {
            //handle is a special case where we want to allow the replaceItem to stay
            if (uniqueList.Contains(newItem) && newItem.Id != replaceItem.Id)
                return ValidateResult.Fail("newItem in uniqueList and newItem not replaceItem");

            return BatchValidate.Run((vb) =>
            {
                vb.Check(() => CanGetItem(uniqueList, replaceItem));
                vb.Check(() => ValidId(newItem.Id));
            });
        }

        /// <summary>
        /// AllUnique catches duplicates within the batch itself. The per-item CanAdd checks only
        /// compare each item against the current list, so they would miss a pair like [x, x] when x
        /// is not yet in the list.
        /// </summary>
        public static ValidateResult CanAddRange(IReadOnlyUniqueList<T> uniqueList, IReadOnlyList<T> items)
        {
            return BatchValidate.Run(vb =>
            {
                vb.Check(() => AllUnique(items));
                foreach (T item in items)
                    vb.Check(() => CanAdd(uniqueList, item));
            });
        }

        /// <summary>
        /// Both checks are needed: duplicates within the batch, and membership of each item in the
        /// list.
        /// </summary>
        public static ValidateResult CanRemoveRange(IReadOnlyUniqueList<T> uniqueList, IReadOnlyList<T> items)
        {
            return BatchValidate.Run(vb =>
            {
                vb.Check(() => AllUnique(items));
                vb.Check(() => CanGetItems(uniqueList, items));
            });
        }

        /// <summary>
        /// Combines an insert-position check for the index with the full CanAdd rules for the item.
        /// </summary>
        public static ValidateResult CanInsert(IReadOnlyUniqueList<T> uniqueList, int index, T item)
        {
            return BatchValidate.Run(vb =>
            {
                vb.Check(() => ValidInsertIndex(uniqueList, index));
                vb.Check(() => CanAdd(uniqueList, item));
            });
        }

        /// <summary>
        /// Moving to the same index is rejected outright, before any bounds checking. Otherwise
        /// both indices must point at existing elements.
        /// </summary>
        public static ValidateResult CanMove(IReadOnlyUniqueList<T> uniqueList, int oldIndex, int newIndex)
        {
            if (oldIndex == newIndex)
                return ValidateResult.Fail("Old and new index are the same.");
            return BatchValidate.Run(vb =>
            {
                vb.Check(() => ValidExistingIndex(uniqueList, oldIndex));
                vb.Check(() => ValidExistingIndex(uniqueList, newIndex));
            });
        }

        public static ValidateResult CanRemoveAt(IReadOnlyUniqueList<T> uniqueList, int index) => ValidExistingIndex(uniqueList, index);

        /// <summary>
        /// The items are checked as a group through CanAddRange, which covers both in-batch
        /// duplicates and clashes with the list.
        /// </summary>
        public static ValidateResult CanInsertRange(IReadOnlyUniqueList<T> uniqueList, int index, IReadOnlyList<T> items)
        {
            return BatchValidate.Run(vb =>
            {
                vb.Check(() => ValidInsertIndex(uniqueList, index));
                vb.Check(() => CanAddRange(uniqueList, items));
            });
        }
				
        public static ValidateResult CanRemoveRange(IReadOnlyUniqueList<T> uniqueList, HalfOpenRange range) => CanGetRange(uniqueList, range);

        /// <summary>
        /// The target index is checked against the list as it would be with the range taken out.
        /// With 10 items and a range of length 3, newIndex is validated as an insert position in a
        /// list of 7.
        /// </summary>
        public static ValidateResult CanMoveRange(IReadOnlyUniqueList<T> uniqueList, HalfOpenRange range, int newIndex)
        {
            return BatchValidate.Run(vb =>
            {
                vb.Check(() =>  ValidInsertIndex(uniqueList.Count - range.Length, newIndex));
                vb.Check(() =>  CanGetRange(uniqueList, range));
            });
        }

        /// <summary>
        /// Length and overlap are tested first and fail early. Only ranges that pass both get the
        /// bounds checks.
        /// </summary>
        public static ValidateResult CanSwapRanges(IReadOnlyUniqueList<T> uniqueList, HalfOpenRange a, HalfOpenRange b)
        {
            if (!a.EqualLength(b))
                return ValidateResult.Fail("Swap ranges must have equal length.");
            if (a.Overlaps(b))
                return ValidateResult.Fail("Swap ranges must not overlap.");

            return BatchValidate.Run(vb =>
            {
                vb.Check(() =>  CanGetRange(uniqueList, a));
                vb.Check(() =>  CanGetRange(uniqueList, b));
            });
        }

        /// <summary>
        /// The item's current index is looked up through IndexOf, and then the index-based CanMove
        /// rules apply.
        /// </summary>
        public static ValidateResult CanMove(IReadOnlyUniqueList<T> uniqueList, T item, int newIndex)
        {
            return BatchValidate.Run(vb =>
            {
                vb.Check(() => CanGetItem(uniqueList, item));
                vb.Check(() => CanMove(uniqueList, uniqueList.IndexOf(item), newIndex));
            });
        }

        /// <summary>
        /// Both endpoint items must be in the list. The span between them, taken from
        /// GetStorageItemsRange, is then validated with the range-based CanMoveRange.
        /// </summary>
        public static ValidateResult CanMoveRange(IReadOnlyUniqueList<T> uniqueList, T fromItem, T toItem, int newIndex)
        {
            return BatchValidate.Run(vb =>
            {
                vb.Check(() => CanGetItems(uniqueList, [fromItem, toItem]));
                vb.Check(() => CanMoveRange(uniqueList, uniqueList.GetStorageItemsRange(fromItem, toItem), newIndex));
            });
        }

        /// <summary>
        /// Each pair of endpoint items is turned into a storage range, and the two ranges are then
        /// validated like index ranges by the range-based CanSwapRanges.
        /// </summary>
        public static ValidateResult CanSwapRanges(IReadOnlyUniqueList<T> uniqueList, T fromAItem, T toAItem, T fromBItem, T toBItem)
        {
            return BatchValidate.Run(vb =>
            {
                vb.Check(() => CanGetItems(uniqueList, [fromAItem, toAItem, fromBItem, toBItem]));
                // Both ranges are computed inside the batch, before the swap check that uses them
                // is registered.
                var rangeA = uniqueList.GetStorageItemsRange(fromAItem, toAItem);
                var rangeB = uniqueList.GetStorageItemsRange(fromBItem, toBItem);
                vb.Check(() => CanSwapRanges(uniqueList, rangeA, rangeB));
            });
        }

      
    }
}
