/*
 * Removes rows from a folder's item track by their Guid, with the folder reached through a
 * resolver; the inherited identity remove does the Do and Undo work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.Commands.AppDomain.FileExplorer;

/// <summary>
/// Identity remove within a folder: removal of rows by Guid.
/// Do/Undo are inherited from <see cref="IdentityRemoveCommand{T}"/>.
/// </summary>
public partial class RemoveFolderCommand<TItem> : IdentityRemoveCommand<TItem> where TItem : class, IExplore
{
    private readonly Func<ExploreFolder<TItem>> _resolveFolder;
    private readonly Guid _folderId;

    public RemoveFolderCommand(
        ExploreFolder<TItem> folder,
        IEnumerable<TItem> items)
        : this(() => folder, items.Select(i => i.Id)) { }

    public override ChangeSet DescribeChanges() =>
        CommandChangeScope.Describe<TItem>(
            ChangeAspects.Layout | ChangeAspects.Layout | ChangeAspects.Structure | ChangeAspects.Structure);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        // The result is discarded; invoking the resolver lets a failing lookup surface during
        // resolution.
        _resolveFolder();
    }

    /// <summary>
    /// Resolves the folder anew on each call, so the track returned belongs to whatever folder the
    /// resolver yields at that moment.
    /// </summary>
    private IdentityTrack<TItem> GetStorage()
    {
        var folder = _resolveFolder();

        return folder.Items;
    }
}
