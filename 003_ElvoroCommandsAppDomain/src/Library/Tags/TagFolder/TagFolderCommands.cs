/*
 * Adapts the generic folder add, move and remove commands to the trait folder tree inside a tag.
 * Each command passes the tag's TraitFolder as the root, read through a delegate where one is
 * given. Adding also enforces that every trait in the added items has a key the tag's type allows.
 * Moving and removing only forward their arguments to the base commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Contracts.Commands.Attributes;

namespace Elvoro.Commands.AppDomain.Library.Tags.TagFolder;

[AuthoringOperation(AuthoringOperationKind.Add)]
[HistoryUndoable(nameof(DescribeChanges))]
public class TagAddItemCommand(Func<TagRegistry> registry, Func<BaseTag> tag, Func<TraitFolder?> folder, IReadOnlyList<ITagItem> addItems, int? addIndex = null) : AddFolderCommand<ITagItem>(new Func<ExploreFolder<ITagItem>>(() => tag().TraitFolder), folder, addItems, addIndex)
{
    /// <summary>
    /// Kept so admission can inspect the items.
    /// </summary>
    private readonly IReadOnlyList<ITagItem> _addItems = addItems;

    public TagAddItemCommand(TagRegistry registry, BaseTag tag, TraitFolder folder, IReadOnlyList<ITagItem> addItems, int? addIndex = null)
        : this(() => registry, () => tag, () => folder, addItems, addIndex)
    {
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Flattens each added item into every trait it holds and rejects the whole add if any key
        // is not allowed. For example, a folder holding traits keyed A and B, for a type that
        // allows only A, throws and nothing is added. The registry and tag delegates are called
        // again for each trait.
        if (_addItems.SelectMany(AllTraits).ToList().Any(trait => !registry().IsAllowed(trait.Key, tag().Type)))
        {
            throw new HighLevelValidateException($"Tag type '{tag().Type.Name}' does not allow adding the given trait key.");
        }
    }

    /// <summary>
    /// A trait yields itself and a trait folder yields all its nested traits. Any other item adds
    /// nothing to the check.
    /// </summary>
    private static IEnumerable<Trait> AllTraits(ITagItem item)
    {
        return item switch
        {
            Trait trait => [trait],
            TraitFolder folder => folder.GetAllTraits(),
            _ => []
        };
    }
}

[HistoryUndoable(nameof(DescribeChanges))]
public class TagMoveItemCommand : MoveFolderCommand<ITagItem>
{
    /// <summary>
    /// These eager overloads take the tag's TraitFolder at construction as the root.
    /// </summary>
    public TagMoveItemCommand(BaseTag tag, TraitFolder folder, ITagItem item, int? dropIndex) : base(tag.TraitFolder, folder, item, dropIndex)
    {
    }

    public TagMoveItemCommand(BaseTag tag, TraitFolder folder, ITagItem fromItem, ITagItem toItem, int dropIndex) : base(tag.TraitFolder, folder, fromItem, toItem, dropIndex)
    {
    }

    public TagMoveItemCommand(BaseTag tag, TraitFolder source, TraitFolder destination, ITagItem fromItem, ITagItem toItem, int? dropIndex) : base(tag.TraitFolder, source, destination, fromItem, toItem, dropIndex)
    {
    }

    /// <summary>
    /// The same folder delegate serves as both source and destination, and the single item id as
    /// both the from and to item.
    /// </summary>
    public TagMoveItemCommand(Func<BaseTag> resolveTag, Func<TraitFolder?> resolveFolder, Guid itemId, int? dropIndex)
        : base(() => resolveTag().TraitFolder, resolveFolder, resolveFolder, itemId, itemId, dropIndex)
    {
    }

    public TagMoveItemCommand(Func<BaseTag> resolveTag, Func<TraitFolder?> resolveFolder, Guid fromItemId, Guid toItemId, int dropIndex)
        : base(() => resolveTag().TraitFolder, resolveFolder, resolveFolder, fromItemId, toItemId, dropIndex)
    {
    }

    public TagMoveItemCommand(Func<BaseTag> resolveTag, Func<TraitFolder?> resolveSource, Func<TraitFolder?> resolveDestination, Guid fromItemId, Guid toItemId, int? dropIndex)
        : base(() => resolveTag().TraitFolder, resolveSource, resolveDestination, fromItemId, toItemId, dropIndex)
    {
    }
}

[HistoryUndoable(nameof(DescribeChanges))]
public sealed class TagRemoveItemCommand : RemoveFolderCommand<ITagItem>
{
    /// <summary>
    /// Forwards the folder delegate and item ids to the base unchanged.
    /// </summary>
    public TagRemoveItemCommand(Func<TraitFolder?> resolveFolder, IEnumerable<Guid> itemIds) : base(resolveFolder, itemIds) { }
    public TagRemoveItemCommand(TraitFolder folder, IEnumerable<ITagItem> items) : base(folder, items) { }
}
