/*
 * Folder node whose TraitItems hold trait folder nodes and trait editors instead of library nodes.
 * PopulateEditable reconciles that collection in place against the domain folder's items. It
 * indexes the current children by id, reuses a match only while it refers to the same domain
 * objects, and creates new view models otherwise. It then moves each one into domain order and
 * trims the leftovers. Nested folders recurse into their own TraitItems. The constructor leaves
 * TraitItems empty, so PopulateEditable must run to fill it.
 */
using System.Collections.ObjectModel;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

public sealed class TraitFolderNodeViewModel : LibraryNodeViewModel
{
    public ObservableCollection<object> TraitItems { get; } = new();

    internal TraitFolderNodeViewModel(AppDomain.Library.Tags.TagItems.TraitFolder folder)
        : base(folder.Id.Value, folder.Name, "#9a8a70")
    {
        Folder = folder;
    }
    public AppDomain.Library.Tags.TagItems.TraitFolder Folder { get; }
    public override bool IsDragSource => true;
    public override bool IsDropFolder => true;
    public override bool HasColorSwatch => false;

    internal static void PopulateEditable(ObservableCollection<object> children, AppDomain.Library.Tags.TagItems.TraitFolder folder, LibraryViewModel library, System.Action<Core.CommandCore.Command> execute, System.Action<Core.CommandCore.Command> executeTransient)
    {
        // Later children with a repeated id overwrite earlier ones. Children of any other object
        // type are not indexed at all.
        Dictionary<Guid, object> existing = new(children.Count);
        foreach (object child in children)
        {
            if (child is TraitFolderNodeViewModel folderChild)
            {
                existing[folderChild.Id] = folderChild;
                continue;
            }
            if (child is AvaloniaUI.Library.ViewModels.Editing.Trait.TraitEditorViewModel traitChild)
            {
                existing[traitChild.Id] = traitChild;
            }
        }

        int desiredIndex = 0;
        foreach (Core.Structures.Trees.IExplore nestedItem in folder.Items.Items)
        {
            object viewModel;
            if (nestedItem is AppDomain.Library.Tags.TagItems.TraitFolder nestedFolder)
            {
                // A folder node is reused only if it still wraps this exact domain folder
                // instance. The same id on a different instance gets a fresh node.
                if (existing.TryGetValue(nestedFolder.Id.Value, out object? matchedObject)
                    && matchedObject is TraitFolderNodeViewModel matched
                    && ReferenceEquals(matched.Folder, nestedFolder))
                {
                    matched.Name = nestedFolder.Name;
                    PopulateEditable(matched.TraitItems, nestedFolder, library, execute, executeTransient);
                    viewModel = matched;
                }
                else
                {
                    TraitFolderNodeViewModel fresh = new(nestedFolder);
                    PopulateEditable(fresh.TraitItems, nestedFolder, library, execute, executeTransient);
                    viewModel = fresh;
                }
            }
            else if (nestedItem is AppDomain.Library.Tags.TagItems.Trait nestedTrait)
            {
                // A trait editor is reused only if its ParentFolder is this folder instance, so a
                // trait moved here from another folder gets a new editor.
                if (existing.TryGetValue(nestedTrait.Id.Value, out object? matchedObject)
                    && matchedObject is AvaloniaUI.Library.ViewModels.Editing.Trait.TraitEditorViewModel matched
                    && ReferenceEquals(matched.ParentFolder, folder))
                {
                    matched.RefreshFromDomain();
                    viewModel = matched;
                }
                else
                {
                    viewModel = new AvaloniaUI.Library.ViewModels.Editing.Trait.TraitEditorViewModel(library, nestedTrait, folder, execute, executeTransient);
                }
            }
            else continue;

            // New view models are inserted and reused ones are moved, so slots 0 to desiredIndex-1
            // always match domain order so far. For example, with children [B, A] and items [A,
            // B], A moves from slot 1 to slot 0, and B then already sits at slot 1.
            int currentIndex = children.IndexOf(viewModel);
            if (currentIndex < 0)
            {
                children.Insert(desiredIndex, viewModel);
            }
            else if (currentIndex != desiredIndex)
            {
                children.Move(currentIndex, desiredIndex);
            }
            desiredIndex++;
        }

        // Everything past desiredIndex has no matching domain item, including unindexed object
        // types, and is removed from the end.
        while (children.Count > desiredIndex)
        {
            children.RemoveAt(children.Count - 1);
        }
    }
}
