/*
 * Builds the swap command for IdentityTrack, always passing IdentityRulesAdaptor<TItem>.Instance
 * as the rules. Every overload reduces its arguments to the primary constructor's form: a source
 * delegate, a destination delegate, and four ids. Two ids are the from and to ids on the source
 * side, and two are the from and to ids on the destination side. A single-track overload passes
 * the same track or delegate on both sides. Item A always fills the source ids, and item B always
 * fills the destination ids.
 */
using System;
using Elvoro.Core.CommandCore.Contiguous.BaseContiguous;
using Elvoro.Core.DomainLogic.Validation.Orchestrators.ContiguousOrchestrators.Adaptors;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.CommandCore.Contiguous.Identity;

public class IdentitySwapCommand<TItem>(
        Func<IdentityTrack<TItem>> resolveSourceTrack,
        Func<IdentityTrack<TItem>> resolveDestinationTrack,
        Guid fromSourceItemId,
        Guid toSourceItemId,
        Guid fromDestinationItemId,
        Guid toDestinationItemId)
    : BaseSwapCommand<IdentityTrack<TItem>, TItem>(
        resolveSourceTrack,
        resolveDestinationTrack,
        fromSourceItemId,
        toSourceItemId,
        fromDestinationItemId,
        toDestinationItemId,
        IdentityRulesAdaptor<TItem>.Instance)
    where TItem : class, IUnique
{
    public IdentitySwapCommand(
        IdentityTrack<TItem> sourceTrack,
        IdentityTrack<TItem> destinationTrack,
        TItem fromSourceItem,
        TItem toSourceItem,
        TItem fromDestinationItem,
        TItem toDestinationItem)
        : this(
            () => sourceTrack,
            () => destinationTrack,
            fromSourceItem.Id,
            toSourceItem.Id,
            fromDestinationItem.Id,
            toDestinationItem.Id)
    {
    }

    /// <summary>
    /// One track, two single items. Each item's id is passed as both its from id and its to id.
    /// </summary>
    public IdentitySwapCommand(IdentityTrack<TItem> track, TItem itemA, TItem itemB)
        : this(
            () => track,
            () => track,
            itemA.Id,
            itemA.Id,
            itemB.Id,
            itemB.Id)
    {
    }

    /// <summary>
    /// Two tracks with one item each. Item A goes to the source side and item B to the destination
    /// side.
    /// </summary>
    public IdentitySwapCommand(
        IdentityTrack<TItem> fromTrack,
        IdentityTrack<TItem> toTrack,
        TItem itemA,
        TItem itemB)
        : this(
            () => fromTrack,
            () => toTrack,
            itemA.Id,
            itemA.Id,
            itemB.Id,
            itemB.Id)
    {
    }

    /// <summary>
    /// One track with two explicit from/to pairs. Pair A goes to the source side and pair B to the
    /// destination side.
    /// </summary>
    public IdentitySwapCommand(
        IdentityTrack<TItem> track,
        TItem fromItemA,
        TItem toItemA,
        TItem fromItemB,
        TItem toItemB)
        : this(
            () => track,
            () => track,
            fromItemA.Id,
            toItemA.Id,
            fromItemB.Id,
            toItemB.Id)
    {
    }

    /// <summary>
    /// One track delegate with single ids. Each id is repeated as its own from and to id.
    /// </summary>
    public IdentitySwapCommand(
        Func<IdentityTrack<TItem>> resolveTrack,
        Guid itemAId,
        Guid itemBId)
        : this(resolveTrack, resolveTrack, itemAId, itemAId, itemBId, itemBId)
    {
    }

    /// <summary>
    /// Like the single-id overload, but with separate source and destination delegates.
    /// </summary>
    public IdentitySwapCommand(
        Func<IdentityTrack<TItem>> resolveSourceTrack,
        Func<IdentityTrack<TItem>> resolveDestinationTrack,
        Guid itemAId,
        Guid itemBId)
        : this(resolveSourceTrack, resolveDestinationTrack, itemAId, itemAId, itemBId, itemBId)
    {
    }

    /// <summary>
    /// One delegate used for both sides, with all four ids passed straight through.
    /// </summary>
    public IdentitySwapCommand(
        Func<IdentityTrack<TItem>> resolveTrack,
        Guid fromSourceItemId,
        Guid toSourceItemId,
        Guid fromDestinationItemId,
        Guid toDestinationItemId)
        : this(
            resolveTrack,
            resolveTrack,
            fromSourceItemId,
            toSourceItemId,
            fromDestinationItemId,
            toDestinationItemId)
    {
    }
}
