/*
 * Specialises the shift command for IdentityTrack, always supplying
 * IdentityRulesAdaptor<TItem>.Instance as the rules. The extra constructors only turn track
 * instances and items into the delegate and ids the primary constructor takes.
 */
using System;
using Elvoro.Core.CommandCore.Contiguous.BaseContiguous;
using Elvoro.Core.DomainLogic.Validation.Orchestrators.ContiguousOrchestrators.Adaptors;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.CommandCore.Contiguous.Identity;

public class IdentityShiftCommand<TItem>(
        Func<IdentityTrack<TItem>> resolveTrack,
        Guid fromItemId,
        Guid toItemId,
        int dropIndex)
    : BaseShiftCommand<IdentityTrack<TItem>, TItem>(resolveTrack, fromItemId, toItemId, dropIndex, IdentityRulesAdaptor<TItem>.Instance)
    where TItem : class, IUnique
{
    /// <summary>
    /// Shifts one item: its id is passed as both the from id and the to id.
    /// </summary>
    public IdentityShiftCommand(IdentityTrack<TItem> track, TItem item, int dropIndex)
        : this(() => track, item.Id, item.Id, dropIndex)
    {
    }

    public IdentityShiftCommand(IdentityTrack<TItem> track, TItem fromItem, TItem toItem, int dropIndex)
        : this(() => track, fromItem.Id, toItem.Id, dropIndex)
    {
    }

    /// <summary>
    /// Shifts one item by id through a track delegate, using that id at both ends.
    /// </summary>
    public IdentityShiftCommand(Func<IdentityTrack<TItem>> resolveTrack, Guid itemId, int dropIndex)
        : this(resolveTrack, itemId, itemId, dropIndex)
    {
    }
}
