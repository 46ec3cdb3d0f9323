using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Shared;

/// <summary>
/// Adds items to a named track of an entity that exposes several. The resolver picks the track over
/// the same parameterless command type the single-track entities use, so one view surface covers
/// them all. Declares the item's entity kind with the membership aspects.
/// </summary>
public class ScopedIdentityAddCommand<TItem>
    : IdentityAddCommand<TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// Passing a null addIndex leaves the position to the base command.
    /// </summary>
    public ScopedIdentityAddCommand(
        Func<IdentityTrack<TItem>> resolveTrack,
        IReadOnlyList<TItem> addItems,
        int? addIndex = null)
        : base(resolveTrack, addItems, addIndex)
    { }

    /// <summary>
    /// Only the item's kind is declared, not the owning entity's, because the resolver hides which
    /// owner and track are involved.
    /// </summary>
    public override ChangeSet DescribeChanges() => CommandChangeScope.Describe<TItem>(CommandChangeScope.MembershipAspects);
}
