/*
 * Removes items by id from whichever track the supplied resolver returns, and inherits all its
 * removal behaviour from the identity remove base. Only its declared scope differs: the item's
 * kind with the membership aspects.
 */
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Shared;

/// <summary>The removal counterpart of <see cref="ScopedIdentityAddCommand{TItem}"/>.</summary>
public class ScopedIdentityRemoveCommand<TItem>
    : IdentityRemoveCommand<TItem>
    where TItem : class, IUnique
{
    public ScopedIdentityRemoveCommand(
        Func<IdentityTrack<TItem>> resolveTrack,
        IEnumerable<Guid> itemIds)
        : base(resolveTrack, itemIds)
    { }

    /// <summary>
    /// The item kind is derived from TItem alone, whatever track the resolver picked.
    /// </summary>
    public override ChangeSet DescribeChanges() => CommandChangeScope.Describe<TItem>(CommandChangeScope.MembershipAspects);
}
