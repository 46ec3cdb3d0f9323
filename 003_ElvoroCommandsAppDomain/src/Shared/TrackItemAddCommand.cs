using System.Diagnostics.CodeAnalysis;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Shared;

#pragma warning disable MA0048 // The member options below each earn a base-level override; a file holding two class declarations is the accepted layout for them.

/// <summary>
/// Adds items to an owner's track, resolving the owner on every move. The owner's own kind is
/// declared too, because its member list is a list its view names.
/// </summary>
public class TrackItemAddCommand<TOwner, TItem>
    : IdentityAddCommand<TItem>
    where TItem : class, IUnique
{
    private readonly Func<TOwner> _resolveOwner;

    protected TrackItemAddCommand(
        Func<TOwner> resolveOwner,
        Func<TOwner, IdentityTrack<TItem>> selectTrack,
        IReadOnlyList<TItem> addItems,
        int? addIndex = null)
        : base(() => selectTrack(resolveOwner()), addItems, addIndex)
    {
        _resolveOwner = resolveOwner;
        // The same list the base receives is exposed to subclasses.
        AddedItems = addItems;
    }

    protected IReadOnlyList<TItem> AddedItems { get; }

    protected TOwner ResolveOwner() => _resolveOwner();

    /// <summary>
    /// The owner's kind is added because the view that lists the owner's members listens on the
    /// owner.
    /// </summary>
    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(
            CommandChangeScope.ForEntity<TOwner>() | CommandChangeScope.ForEntity<TItem>(),
            CommandChangeScope.MembershipAspects);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Resolved only so that it throws and refuses the command once the owner is gone.
        _resolveOwner();
    }
}
