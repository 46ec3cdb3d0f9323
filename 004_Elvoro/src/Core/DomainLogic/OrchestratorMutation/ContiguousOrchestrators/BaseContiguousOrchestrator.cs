/*
 * Validates and then applies range moves and swaps on contiguous tracks. Every operation first
 * runs the matching check in BaseContiguousOrchestratorRules and throws through ThrowIfFail on
 * failure, before it touches any track. Overloads that take a from/to item pair turn the pair into
 * a storage range with GetStorageItemsRange and pass it to the range overload, which checks again.
 * Cross-track operations copy the affected items out before mutating anything. They then run their
 * removals and insertions as steps inside DomainRollback.Batch, each step paired with an undo that
 * restores the earlier contents.
 */
using FluentResults;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Utility;
using Elvoro.Core.DomainLogic.Validation.Orchestrators.ContiguousOrchestrators;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;

internal static class BaseContiguousOrchestrator<TTrack, TItem>
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    internal static void ShiftRange(
        TTrack track,
        HalfOpenRange range,
        int dropIndex,
        IContiguousTrackRules<TTrack, TItem>? rules)
    {
        BaseContiguousOrchestratorRules<TTrack, TItem>
            .CanShiftRange(track, range, dropIndex, rules)
            .ThrowIfFail();

        // The drop index is converted before MoveRange. With a range at Start 2 of Length 3, a
        // dropIndex of 7 becomes 7 - 3 + 1 = 5, while a dropIndex of 1, which lies before the
        // range, stays 1.
        track.MoveRange(range, MoveUtils.GetShiftDropIndex(range, dropIndex));
    }

    internal static void ShiftRange(
        TTrack track,
        TItem fromItem,
        TItem toItem,
        int dropIndex,
        IContiguousTrackRules<TTrack, TItem>? rules)
    {
        BaseContiguousOrchestratorRules<TTrack, TItem>
            .CanShiftRange(track, fromItem, toItem, dropIndex, rules)
            .ThrowIfFail();

        // The range overload repeats the rules check on the resolved range.
        ShiftRange(track, track.GetStorageItemsRange(fromItem, toItem), dropIndex, rules);
    }

    public static void SwapBetweenTracks(
        TTrack a,
        TTrack b,
        HalfOpenRange aRange,
        HalfOpenRange bRange,
        IContiguousTrackRules<TTrack, TItem>? rules)
    {
        BaseContiguousOrchestratorRules<TTrack, TItem>
            .CanSwapBetweenTracks(a, b, aRange, bRange, rules)
            .ThrowIfFail();

        // Both item lists are read before any removal, so the insertions below place the original
        // contents and the undo actions can put them back.
        var itemsA = a.GetItemsBetween(aRange);
        var itemsB = b.GetItemsBetween(bRange);

        // Both ranges are removed before either insertion, and each track then receives the
        // other's items at its own old start. Each insertion's undo removes a range built from
        // that start and the inserted item count, so with aRange holding 2 items and bRange
        // holding 3, track a's undo removes from aRange.Start using 3 and track b's uses 2.
        DomainRollback.Batch(rb =>
        {
            rb.Do(
                @do: () => a.RemoveRange(aRange),
                undo: () => a.InsertRange(aRange.Start, itemsA)
            );

            rb.Do(
                @do: () => b.RemoveRange(bRange),
                undo: () => b.InsertRange(bRange.Start, itemsB)
            );

            rb.Do(
                @do: () => a.InsertRange(aRange.Start, itemsB),
                undo: () => a.RemoveRange(new HalfOpenRange(aRange.Start, itemsB.Count))
            );

            rb.Do(
                @do: () => b.InsertRange(bRange.Start, itemsA),
                undo: () => b.RemoveRange(new HalfOpenRange(bRange.Start, itemsA.Count))
            );
        });
    }

    public static void SwapBetweenTracks(
        TTrack sourceTrack,
        TTrack destinationTrack,
        TItem fromSourceItem,
        TItem toSourceItem,
        TItem fromDestinationItem,
        TItem toDestinationItem,
        IContiguousTrackRules<TTrack, TItem>? rules)
    {
        BaseContiguousOrchestratorRules<TTrack, TItem>
            .CanSwapBetweenTracks(sourceTrack, destinationTrack, fromSourceItem, toSourceItem, fromDestinationItem, toDestinationItem, rules)
            .ThrowIfFail();

        var aRange = sourceTrack.GetStorageItemsRange(fromSourceItem, toSourceItem);
        var bRange = destinationTrack.GetStorageItemsRange(fromDestinationItem, toDestinationItem);

        SwapBetweenTracks(sourceTrack, destinationTrack, aRange, bRange, rules);
    }

    public static void MoveRangeBetweenTracks(
        TTrack source,
        TTrack destination,
        HalfOpenRange sourceRange,
        int destinationIndex,
        IContiguousTrackRules<TTrack, TItem>? rules)
    {
        BaseContiguousOrchestratorRules<TTrack, TItem>
            .CanMoveRangeBetweenTracks(source, destination, sourceRange, destinationIndex, rules)
            .ThrowIfFail();

        // The items are captured before removal so the undo can reinsert the same items at
        // sourceRange.Start.
        IReadOnlyList<TItem> sourceItems = source.GetItemsBetween(sourceRange);

        DomainRollback.Batch(rb =>
        {
            rb.Do(
                @do: () => source.RemoveRange(sourceRange),
                undo: () => source.InsertRange(sourceRange.Start, sourceItems)
            );

            // The undo range is built from destinationIndex and the moved item count, the same
            // figures the insertion uses.
            HalfOpenRange destinationRange = new HalfOpenRange(destinationIndex, sourceItems.Count);
            rb.Do(
                @do: () => destination.InsertRange(destinationIndex, sourceItems),
                undo: () => destination.RemoveRange(destinationRange)
            );
        });
    }

    public static void MoveRangeBetweenTracks(
        TTrack source,
        TTrack destination,
        TItem fromItem,
        TItem toItem,
        int destinationIndex,
        IContiguousTrackRules<TTrack, TItem>? rules)
    {
        BaseContiguousOrchestratorRules<TTrack, TItem>
            .CanMoveRangeBetweenTracks(source, destination, fromItem, toItem, destinationIndex, rules)
            .ThrowIfFail();

        var sourceRange = source.GetStorageItemsRange(fromItem, toItem);

        MoveRangeBetweenTracks(source, destination, sourceRange, destinationIndex, rules);
    }
}
