using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

public interface ITraitTreeHost : IReorderTarget
{
    /// <summary>The keys an item can be restored to (registry order).</summary>
    IReadOnlyList<TraitKey> AvailableTraitKeys { get; }
    /// <summary>The restorable catalog rendered as entries, system first.</summary>
    IReadOnlyList<TraitPickerEntry> AvailableTraitEntries { get; }
    /// <summary>
    /// Adds after the anchor item so the new trait lands next to it in the tree.
    /// </summary>
    void AddTraitAfter(TraitKey key, Guid anchorId);
    void AddFolderAfter(string folderName, Guid anchorId);
    /// <summary>Removes the item and all its descendants; undoable.</summary>
    void RemoveTraitItem(Guid itemId);
    /// <summary>
    /// Batch form of RemoveTraitItem for a multi-selection.
    /// </summary>
    void RemoveTraitItems(IReadOnlyList<Guid> itemIds);
    /// <summary>Renames a trait folder; undoable, idempotent on the same name.</summary>
    void RenameFolder(Guid folderId, string newName);
    /// <summary>The tree's top-level items (trait folders and trait editors), bound by the traits section.</summary>
    IReadOnlyList<object> TraitTreeItems { get; }
    /// <summary>The selected tree item (a trait or a folder).</summary>
    object? SelectedTraitItem { get; set; }
    /// <summary>The selected trait; null when a folder or nothing is selected.</summary>
    TraitEditorViewModel? SelectedTrait { get; }
}
