/*
 * Checks whether range moves and swaps on tracks are allowed by asking a supplied
 * IContiguousTrackRules object, and returns a ValidateResult. Each overload that takes items first
 * checks that the boundary items can be fetched. It then turns them into a storage range with
 * GetStorageItemsRange and passes that range to the overload that takes ranges. The range
 * overloads reject same-track calls by Id before any rule query. Swap checks run the insert rules
 * against shallow clones that have had their own range removed.
 */
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Core.DomainLogic.Validation.Orchestrators.ContiguousOrchestrators;

/// <summary>
/// Rule aggregators for orchestrator primitives that coordinate two tracks of the same
/// item type. Every rule is expressed as a query over rule interfaces
/// (IContiguousTrackRules) so callers can compose validation into
/// other validators before committing via the orchestrator.
/// </summary>
internal static class BaseContiguousOrchestratorRules<TTrack, TItem>
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique {

    internal static ValidateResult CanShiftRange(TTrack track, HalfOpenRange range, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules) {
        // The caller's drop index is converted with MoveUtils.GetShiftDropIndex, so CanMoveRange
        // receives the converted target, not the raw index.
        return rules.CanMoveRange(track, range, MoveUtils.GetShiftDropIndex(range, dropIndex));
    }

    internal static ValidateResult CanShiftRange(TTrack track, TItem fromItem, TItem toItem, int dropIndex, IContiguousTrackRules<TTrack, TItem> rules) {
        return BatchValidate.Run(vb => {
            vb.Check(() => rules.CanGetItems(track, [fromItem, toItem]));
            // The range is derived only after the CanGetItems check above is registered in the
            // batch.
            var range = track.GetStorageItemsRange(fromItem, toItem);
            vb.Check(() => CanShiftRange(track, range, dropIndex, rules));
        });
    }

    internal static ValidateResult CanSwapBetweenTracks(TTrack a, TTrack b, HalfOpenRange aRange, HalfOpenRange bRange, IContiguousTrackRules<TTrack, TItem> rules) {
        // Tracks are compared by Id, so two distinct instances with one Id count as the same
        // track.
        if (a.Id == b.Id) {
            return ValidateResult.Fail("Cannot swap ranges within the same track.");
        }
        // Each range receives the other track's items, so differing lengths would change both
        // track sizes.
        if (!aRange.EqualLength(bRange)) {
            return ValidateResult.Fail("Swap ranges must have equal length.");
        }

        return BatchValidate.Run(vb => {
                vb.Check(() => rules.CanRemoveRange(a, aRange));
                vb.Check(() => rules.CanRemoveRange(b, bRange));
                // Inserting A's removed items into B's shadow and B's into A's.
                var aShadow = a.CloneShallow();
                var bShadow = b.CloneShallow();
                // Removing each range from its clone checks insertion against the post-removal
                // layout. For example, aRange (2, 3) drops the clone's items at 2 to 4, and B's
                // three items must fit at index 2.
                aShadow.RemoveRange(aRange);
                bShadow.RemoveRange(bRange);
                // Items are read from the unmodified tracks, not from the shadows.
                vb.Check(() => rules.CanInsertRange(aShadow, aRange.Start, b.GetItemsBetween(bRange)));
                vb.Check(() => rules.CanInsertRange(bShadow, bRange.Start, a.GetItemsBetween(aRange)));
        });
    }


    internal static ValidateResult CanSwapBetweenTracks(TTrack sourceTrack, TTrack destinationTrack, TItem fromSourceItem, TItem toSourceItem, TItem fromDestinationItem, TItem toDestinationItem, IContiguousTrackRules<TTrack, TItem> rules) {
        return BatchValidate.Run(vb => {
            vb.Check(() => rules.CanGetItems(sourceTrack, [fromSourceItem, toSourceItem]));
            vb.Check(() => rules.CanGetItems(destinationTrack, [fromDestinationItem, toDestinationItem]));
            var sourceRange = sourceTrack.GetStorageItemsRange(fromSourceItem, toSourceItem);
            var destinationRange = destinationTrack.GetStorageItemsRange(fromDestinationItem, toDestinationItem);
            // The ranges are recomputed from the items so all the range-based swap rules apply.
            vb.Check(() => CanSwapBetweenTracks(sourceTrack, destinationTrack, sourceRange, destinationRange, rules));
        });
    }


    internal static ValidateResult CanMoveRangeBetweenTracks(TTrack source, TTrack destination, HalfOpenRange sourceRange, int destinationIndex, IContiguousTrackRules<TTrack, TItem> rules) {
        if (destination.Id == source.Id) {
            return ValidateResult.Fail("Use MoveWithinTrack for same-track moves.");
        }
        // Checks run in the order get, remove, insert. The insert check uses items read from the
        // source at sourceRange and targets the destination as it is.
        return rules.CanGetRange(source, sourceRange)
            .Then(() => rules.CanRemoveRange(source, sourceRange))
            .Then(() => rules.CanInsertRange(destination, destinationIndex, source.GetItemsBetween(sourceRange)));
    }


    internal static ValidateResult CanMoveRangeBetweenTracks(TTrack source, TTrack destination, TItem fromItem, TItem toItem, int destinationIndex, IContiguousTrackRules<TTrack, TItem> rules) {
        return BatchValidate.Run(vb => {
            vb.Check(() => rules.CanGetItems(source, [fromItem, toItem]));
            var sourceRange = source.GetStorageItemsRange(fromItem, toItem);
            // Same-track rejection happens inside the range overload after the items are resolved.
            vb.Check(() => CanMoveRangeBetweenTracks(source, destination, sourceRange, destinationIndex, rules));
        });
    }
}
