/*
 * Inserts a list of items into a folder on execute and removes those same items on undo. Root and
 * folder are looked up through resolver delegates at every step rather than held directly. The
 * folder resolver is also called once during construction to record the folder's id. The shadow
 * command works on a shallow clone of the folder, taken when the shadow is created.
 */
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Invalidation = Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces;

namespace Elvoro.Commands.AppDomain.FileExplorer;

/// <summary>Adds items to a folder</summary>
public class AddFolderCommand<TItem> : Command
    where TItem : class, IExplore
{
    /// <summary>
    /// These resolvers run again on each validation, execute and undo, so the command acts on
    /// whatever instances they return at that moment.
    /// </summary>
    private readonly Func<ExploreFolder<TItem>> _resolveRoot;
    private readonly Func<ExploreFolder<TItem>> _resolveFolder;
    private readonly Guid _folderId;

    private readonly IReadOnlyList<TItem> _addItems;
    private readonly int? _addIndex;

    private IReadOnlyList<TItem>? _stillPresentAddItems;

    public AddFolderCommand(
        Func<ExploreFolder<TItem>> resolveRoot,
        Func<ExploreFolder<TItem>> resolveFolder,
        IReadOnlyList<TItem> addItems,
        int? addIndex = null
    )
    {
        _resolveRoot = resolveRoot;
        _resolveFolder = resolveFolder;

        // The resolver runs eagerly here, so the folder must already be resolvable when the
        // command is built.
        _folderId = resolveFolder().Id.Value;

        _addItems = addItems;
        _addIndex = addIndex;
    }

    /// <summary>
    /// This overload wraps fixed instances in closures, so every resolution returns these same
    /// objects.
    /// </summary>
    public AddFolderCommand(
        ExploreFolder<TItem> root,
        ExploreFolder<TItem> folder,
        IReadOnlyList<TItem> addItems,
        int? addIndex = null
    )
        : this(() => root, () => folder, addItems, addIndex)
    {
    }

    public override Invalidation.ChangeSet DescribeChanges()
        => CommandChangeScope.Describe<TItem>(
            Invalidation.ChangeAspects.Structure
            | Invalidation.ChangeAspects.Layout
            | Invalidation.ChangeAspects.Content);

    protected override bool HasWork()
        => _addItems.Any();

    protected override Command CreateShadowCommand()
    {
        // The clone is captured once, so the shadow's execute and undo both touch the same copy;
        // the root is not cloned and is still passed live to Add.
        var folderClone = _resolveFolder().CloneShallow();

        return new AddFolderCommand<TItem>(
            _resolveRoot,
            () => folderClone,
            _addItems,
            _addIndex
        );
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        // Structural changes require both locations to be resolvable.
        _resolveRoot();
        // Both resolvers are called only for their side effect: one that throws fails validation
        // before DoExecute runs.
        _resolveFolder();
    }

    protected override void DoExecute()
    {
        var folder = _resolveFolder();

        folder.Add(_resolveRoot(), _addItems, _addIndex);
    }

    protected override void DoUndo()
    {
        var folder = _resolveFolder();

        // Removal goes by item rather than by position, so the undo does not depend on the index
        // the items were inserted at.
        folder.Items.RemoveRange(_stillPresentAddItems ?? _addItems);
    }
}
