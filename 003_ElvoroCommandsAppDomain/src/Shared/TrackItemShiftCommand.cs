using System.Diagnostics.CodeAnalysis;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Shared;

#pragma warning disable MA0048 // The member options below each earn a base-level override; a file holding two class declarations is the accepted layout for them.

/// <summary>
/// Shifts an owner's track, also declaring the member-list kind of its owner: the list is what the
/// owner enumerates, so a view of that list must be named by the declared scope.
/// </summary>
public class TrackItemShiftCommand<TOwner, TItem>
    : IdentityShiftCommand<TItem>
    where TItem : class, IUnique
{
    private readonly Guid _fromItemId;
    private readonly Func<TOwner> _resolveOwner;
    private readonly Guid _toItemId;

    protected TrackItemShiftCommand(
        Func<TOwner> resolveOwner,
        Func<TOwner, IdentityTrack<TItem>> selectTrack,
        Guid fromItemId,
        Guid toItemId,
        int dropIndex)
        : base(() => selectTrack(resolveOwner()), fromItemId, toItemId, dropIndex)
    {
        _resolveOwner = resolveOwner;
        _fromItemId = fromItemId;
        _toItemId = toItemId;
    }

    /// <summary>
    /// Reorder aspects are used here rather than membership, because a shift never changes which
    /// items are present.
    /// </summary>
    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(
            CommandChangeScope.ForEntity<TOwner>() | CommandChangeScope.ForEntity<TItem>(),
            CommandChangeScope.ReorderAspects);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Resolved only for its throw, which refuses the shift once the owner is gone.
        _resolveOwner();
    }
}
