/*
 * Removes items by id from a track reached through an owner. The base gets the track by calling
 * the owner resolver and then the selector on each access. This class also resolves the owner
 * directly during validation, and it declares the owner's kind together with the item's kind.
 */
using System.Diagnostics.CodeAnalysis;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Shared;

#pragma warning disable MA0048 // The member options below each earn a base-level override; a file holding two class declarations is the accepted layout for them.

/// <summary>The removal counterpart of <see cref="TrackItemAddCommand{TOwner,TItem}"/>.</summary>
public class TrackItemRemoveCommand<TOwner, TItem>
    : IdentityRemoveCommand<TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// Kept only so that validation can call the owner resolver directly.
    /// </summary>
    private readonly Func<TOwner> _resolveOwner;

    protected TrackItemRemoveCommand(
        Func<TOwner> resolveOwner,
        Func<TOwner, IdentityTrack<TItem>> selectTrack,
        IEnumerable<Guid> itemIds)
        : base(() => selectTrack(resolveOwner()), itemIds)
        => _resolveOwner = resolveOwner;

    /// <summary>
    /// Example: the owner's kind OR the item's kind, so that views of either one see the change.
    /// </summary>
    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(
            CommandChangeScope.ForEntity<TOwner>() | CommandChangeScope.ForEntity<TItem>(),
            CommandChangeScope.MembershipAspects);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The result is unused.
        _resolveOwner();
    }
}
