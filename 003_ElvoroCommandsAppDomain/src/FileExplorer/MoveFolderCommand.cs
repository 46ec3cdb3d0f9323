/*
 * Moves a run of items, from one item to another, either within one folder or into another folder,
 * by adding a single child command. The root, source and destination folders are reached through
 * resolver delegates. Admission checks that both folders are in the root, that a same-folder move
 * has a drop index, and that a cross-folder move brings in no name clash. PopulateCommands then
 * adds an identity shift or an identity move on the folders' item tracks. The shadow copy swaps in
 * shallow clones of the folders but keeps the root resolver.
 */
using System;
using System.Linq;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.FileExplorer;

/// <summary>
/// Moves an item (or a range of items) within a folder or between folders.
/// A same-folder move composes an identity shift; a cross-folder move composes an
/// identity move from the source folder's items to the destination folder's items.
/// </summary>
public class MoveFolderCommand<TItem> : GroupCommand where TItem : class, IExplore
{
    /// <summary>
    /// Resolvers are called again on each use, so each step works on whatever folder they return at
    /// that moment; the shadow command replaces the source and destination resolvers with ones that
    /// return clones.
    /// </summary>
    private readonly Func<ExploreFolder<TItem>> _resolveRoot;
    private readonly Func<ExploreFolder<TItem>> _resolveSource;
    private readonly Func<ExploreFolder<TItem>> _resolveDestination;
    private readonly Guid _rootId;
    private readonly Guid _sourceId;
    private readonly Guid _destinationId;
    private readonly Guid _fromItemId;
    private readonly Guid _toItemId;
    /// <summary>
    /// Null is allowed only for a cross-folder move, where it means append after the destination's
    /// last item.
    /// </summary>
    private readonly int? _dropIndex;

    public MoveFolderCommand(
        Func<ExploreFolder<TItem>> resolveRoot,
        Func<ExploreFolder<TItem>> resolveSource,
        Func<ExploreFolder<TItem>> resolveDestination,
        Guid fromItemId,
        Guid toItemId,
        int? dropIndex)
    {
        _resolveRoot = resolveRoot;
        _resolveSource = resolveSource;
        _resolveDestination = resolveDestination;
        _fromItemId = fromItemId;
        _toItemId = toItemId;
        _dropIndex = dropIndex;

        // Each resolver is already invoked in the constructor, so all three must resolve when the
        // command is built.
        _rootId = _resolveRoot().Id.Value;
        _sourceId = _resolveSource().Id.Value;
        _destinationId = _resolveDestination().Id.Value;
    }

    /// <summary>Move an item within the same folder.</summary>
    public MoveFolderCommand(
        ExploreFolder<TItem> root,
        ExploreFolder<TItem> folder,
        TItem item,
        int? dropIndex)
        : this(() => root, () => folder, () => folder, item.Id, item.Id, dropIndex) { }

    /// <summary>Move an item relative to another item within the same folder.</summary>
    public MoveFolderCommand(
        ExploreFolder<TItem> root,
        ExploreFolder<TItem> folder,
        TItem fromItem,
        TItem toItem,
        int dropIndex)
        : this(() => root, () => folder, () => folder, fromItem.Id, toItem.Id, dropIndex) { }

    /// <summary>Move an item between folders.</summary>
    public MoveFolderCommand(
        ExploreFolder<TItem> root,
        ExploreFolder<TItem> source,
        ExploreFolder<TItem> destination,
        TItem fromItem,
        TItem toItem,
        int? dropIndex)
        : this(() => root, () => source, () => destination, fromItem.Id, toItem.Id, dropIndex) { }

    /// <summary>(By-Id) Move an item within the same folder.</summary>
    public MoveFolderCommand(
        Func<ExploreFolder<TItem>> resolveRoot,
        Func<ExploreFolder<TItem>> resolveFolder,
        Guid itemId,
        int? dropIndex)
        : this(resolveRoot, resolveFolder, resolveFolder, itemId, itemId, dropIndex) { }

    /// <summary>(By-Id) Move an item relative to another item within the same folder.</summary>
    public MoveFolderCommand(
        Func<ExploreFolder<TItem>> resolveRoot,
        Func<ExploreFolder<TItem>> resolveFolder,
        Guid fromItemId,
        Guid toItemId,
        int dropIndex)
        : this(resolveRoot, resolveFolder, resolveFolder, fromItemId, toItemId, dropIndex) { }

    /// <summary>A move reorders its row(s) and, on a cross-folder move, transfers them
    /// between folders. The union of both cases is declared here:
    /// Shifting+Layout+Structure+Composition.</summary>
    public override ChangeSet DescribeChanges() =>
        CommandChangeScope.Describe<TItem>(
            ChangeAspects.Layout | ChangeAspects.Layout | ChangeAspects.Structure | ChangeAspects.Structure);

    /// <summary>
    /// The results are discarded; calling the resolvers here lets a failing lookup surface during
    /// resolution.
    /// </summary>
    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        _resolveRoot();
        _resolveSource();
        _resolveDestination();
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var root = _resolveRoot();
        var source = _resolveSource();
        var destination = _resolveDestination();

        // Both folders must be keys present in the root, so a detached folder is rejected before
        // any change is made.
        if (!root.IsKeyPresent(source.Id.Value))
            throw new HighLevelValidateException("Source folder does not exist in the root structure");

        if (!root.IsKeyPresent(destination.Id.Value))
            throw new HighLevelValidateException("Destination folder does not exist in the root structure");

        if (source.Id.Equals(destination.Id) && _dropIndex is null)
            throw new HighLevelValidateException("A drop index is required when moving within the same folder.");

        // The name-clash check below applies only across folders, since a move within one folder
        // keeps every name under the same parent.
        if (source.Id.Equals(destination.Id))
            return;

        var fromItem = source.Items.GetById(_fromItemId);
        var toItem = source.Items.GetById(_toItemId);
        // The range covers the items from fromItem to toItem in storage order; with a Start of 2
        // and a Length of 3, the loop checks the items at indices 2, 3 and 4.
        var transferRange = source.Items.GetStorageItemsRange(fromItem, toItem);

        foreach (var item in source.Items.Items.Skip(transferRange.Start).Take(transferRange.Length))
        {
            // Items implementing IFreelyNamed are exempt; any other item whose name is already in
            // the destination rejects the whole move.
            if (item is not IFreelyNamed && destination.IsNamePresent(item, null, false))
                throw new HighLevelValidateException($"A {item.GetType().Name} named '{item.Name}' already exists in destination folder '{destination.Name}'.");
        }
    }

    protected override Elvoro.Core.CommandCore.Command CreateShadowCommand()
    {
        var source = _resolveSource();
        var destination = _resolveDestination();

        // Same-folder: one shared clone.
        // Cross-folder: one clone per folder.
        var sourceClone = source.CloneShallow();
        // In a same-folder move both resolvers return one shared clone, so the shift acts on a
        // single object, as it does on the live folder.
        var destinationClone = source.Id.Equals(destination.Id)
            ? sourceClone
            : destination.CloneShallow();

        // The root is not cloned; the shadow keeps the live root resolver.
        return new MoveFolderCommand<TItem>(_resolveRoot, () => sourceClone, () => destinationClone, _fromItemId, _toItemId, _dropIndex);
    }

    /// <summary>
    /// Chooses the child command by folder Id: equal Ids give an identity shift within
    /// source.Items, and different Ids give an identity move between the two item tracks.
    /// </summary>
    protected override void PopulateCommands()
    {
        var source = _resolveSource();
        var destination = _resolveDestination();

        var fromItem = source.Items.GetById(_fromItemId);
        var toItem = source.Items.GetById(_toItemId);
        var sourceFolder = source.Id;

        if (sourceFolder.Equals(destination.Id))
        {
            // Repeats the admission rule, so reaching this point without a drop index still fails
            // before any child command is added.
            if (_dropIndex is null)
                throw new HighLevelValidateException("The drop index is required for move within same folder.");

            AddCommand(new IdentityShiftCommand<TItem>(
                source.Items,
                fromItem,
                toItem,
                _dropIndex.Value));
        }
        else
        {
            // A null drop index becomes destination.Items.Count: with 5 items in the destination,
            // the moved items are inserted at index 5, after the last one.
            AddCommand(new IdentityMoveCommand<TItem>(
                source.Items,
                destination.Items,
                fromItem,
                toItem,
                _dropIndex ?? destination.Items.Count));
        }
    }
}
