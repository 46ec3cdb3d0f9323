/*
 * Builds the right-click menu for a library tree node as a flat list of controls. When the clicked
 * node stands alone, entries are gathered into four groups (add, convert, manage, delete), with
 * the view model deciding which actions apply to the node. The non-empty groups are then joined
 * with separators. When the clicked node is part of a multi-node selection, only a bulk convert
 * entry and a bulk delete entry are offered, and both act on the whole selection. Most entries
 * bind a view model command with the node or an id as parameter; others call view code for rename,
 * open in window, asset import and delete with focus restore.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Flyouts;

namespace Elvoro.AvaloniaUI.Library.Views;

public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{

    internal List<Control> BuildContextMenu(
	    LibraryViewModel vm,
	    LibraryNodeViewModel node,
	    IReadOnlyList<LibraryNodeViewModel> selectedNodes,
	    Control? focusOwner = null)
    {
	    // Without an explicit focus owner, the tree itself is used; it is handed to
	    // DeleteAndRestoreFocus so focus can return to the control the menu was opened from.
	    var owner = focusOwner ?? NavTree;
        // Selection context needs more than one selected node and the clicked node among them.
        // With three nodes selected, right-clicking a fourth, unselected node gives false, so the
        // menu acts on that node alone.
        var hasSelectionContext = selectedNodes.Count > 1 && selectedNodes.Contains(node);
	    // In selection context the whole selection is targeted; otherwise a one-element list
	    // holding just the clicked node.
	    var deleteTargets = hasSelectionContext
		    ? selectedNodes
		    : [node];
	    var items = new List<Control>();
	    // A read-only inspection node outside a selection gets no single-node entries, so the
	    // returned list can be empty.
	    if (!hasSelectionContext && !node.IsReadOnlyInspection)
	    {
		    // The four groups are kept apart so separators can be placed between them once all are
		    // filled.
		    var addTarget = new List<Control>();
		    var convert = new List<Control>();
		    var manage = new List<Control>();
		    var delete = new List<Control>();
		    var tagTypeTargets = vm.AddFolderTagTypeChoices(node);
		    // One tag type choice gives a direct item carrying that type. Several give a submenu
		    // with one item per type. None falls back to CanAddFolder with the node itself as
		    // parameter, so AddFolderCommand receives either a tag type or a node.
		    if (tagTypeTargets.Count == 1)
		    {
			    addTarget.Add(new MenuItem { Header = "Add folder", Command = vm.AddFolderCommand, CommandParameter = tagTypeTargets[0] });
		    }
		    else if (tagTypeTargets.Count > 1)
		    {
			    addTarget.Add(new MenuItem
			    {
				    Header = "Add folder",
				    ItemsSource = tagTypeTargets.Select(type => (Control)new MenuItem { Header = type.Name, Command = vm.AddFolderCommand, CommandParameter = type }).ToList()
			    });
		    }
		    else if (vm.CanAddFolder(node))
		    {
			    addTarget.Add(new MenuItem { Header = "Add folder", Command = vm.AddFolderCommand, CommandParameter = node });
		    }
		    if (vm.CanAddScene(node))
		    {
			    addTarget.Add(new MenuItem { Header = "Add scene", Command = vm.AddSceneCommand, CommandParameter = node });
		    }

		    // Add tag is offered on the tag type, on a tag folder and on a tag node alike; each
		    // passes the node as the insertion context.
		    if (node is TagTypeNodeViewModel or TagFolderNodeViewModel or TagNodeViewModel)
		    {
			    addTarget.Add(new MenuItem { Header = "Add tag", Command = vm.AddTagToNodeCommand, CommandParameter = node });
		    }

		    if (LibraryViewModel.CanAddTagType(node))
		    {
			    addTarget.Add(new MenuItem { Header = "Add tag type", Command = vm.AddTagTypeCommand });

			    // Built-in tag types that are missing are offered for restore only where a tag
			    // type can be added. One missing type gets a single item named after it; several
			    // get a submenu.
			    var missingDefaultTypes = vm.MissingDefaultTagTypes;
			    if (missingDefaultTypes.Count == 1)
			    {
				    var defaultType = missingDefaultTypes[0];
				    addTarget.Add(new MenuItem
				    {
					    Header = $"Restore {defaultType.Name} type",
					    Command = vm.RestoreDefaultTagTypeCommand,
					    CommandParameter = defaultType
				    });
			    }
			    else if (missingDefaultTypes.Count > 1)
			    {
				    addTarget.Add(new MenuItem
				    {
					    Header = "Restore built-in tag type",
					    ItemsSource = missingDefaultTypes.Select(defaultType => (Control)new MenuItem
					    {
						    Header = $"Restore {defaultType.Name}",
						    Command = vm.RestoreDefaultTagTypeCommand,
						    CommandParameter = defaultType
					    }).ToList()
				    });
			    }
		    }

		    if (LibraryViewModel.CanAddTrait(node))
		    {
			    addTarget.Add(new MenuItem { Header = "Add trait", Command = vm.AddTraitKeyCommand, CommandParameter = node });
			    // This second add folder entry uses the trait folder command rather than
			    // AddFolderCommand.
			    addTarget.Add(new MenuItem { Header = "Add folder", Command = vm.AddTraitKeyFolderCommand, CommandParameter = node });
		    }

		    // The node's definition kind selects at most one add entry; any kind other than
		    // metric, marker or outcome adds nothing.
		    switch (LibraryViewModel.DefinitionKindFor(node))
		    {
			    case LibraryDefinitionKind.Metric:
				    addTarget.Add(new MenuItem { Header = "Add metric", Command = vm.AddMetricToNodeCommand, CommandParameter = node });
				    break;
			    case LibraryDefinitionKind.Marker:
				    addTarget.Add(new MenuItem { Header = "Add marker", Command = vm.AddMarkerToNodeCommand, CommandParameter = node });
				    break;
			    case LibraryDefinitionKind.Outcome:
				    addTarget.Add(new MenuItem { Header = "Add outcome", Command = vm.AddOutcomeToNodeCommand, CommandParameter = node });
				    break;
		    }

		    if (LibraryViewModel.CanAddBackgroundNote(node))
		    {
			    addTarget.Add(new MenuItem { Header = "Add note", Command = vm.AddBackgroundNoteCommand, CommandParameter = node });
		    }

		    // Only nodes that resolve to an asset import target get the import entry. The folder
		    // id, kind and insert index are read out here so the click handler works on these
		    // values.
		    if (vm.ResolveAssetImportTarget(node) is { } assetImportTarget)
		    {
			    var folderId = assetImportTarget.Folder.Id;
			    var kind = assetImportTarget.Folder.Kind;
			    // Icon folders are labelled Add icon…; every other asset kind gets Add image….
			    var label = kind == AppDomain.GlobalSupport.Structures.AssetKind.Icon ? "Add icon…" : "Add image…";
			    // The import task is discarded, so the menu closes without waiting for the file
			    // picker or the import.
			    addTarget.Add(ContextFlyouts.Item(label, () =>
				    _ = ImportAssetIntoFolderAsync(vm, folderId, kind, assetImportTarget.InsertIndex)));
		    }

		    // Because of the else, at most one convert entry appears: scene to note when the view
		    // model allows it, otherwise note to scene for a background note.
		    if (LibraryViewModel.CanConvertSceneToBackgroundNote(node))
		    {
			    convert.Add(new MenuItem { Header = "Convert to note", Command = vm.ConvertSceneToBackgroundNoteCommand, CommandParameter = node });
		    }
		    else if (node is BackgroundNoteNodeViewModel)
		    {
			    convert.Add(new MenuItem { Header = "Convert to scene", Command = vm.ConvertBackgroundNoteToSceneCommand, CommandParameter = node });
		    }

		    // Rename is limited to these node kinds; a scene folder qualifies only when it is not
		    // the scene root.
		    if (node is TagNodeViewModel or TagFolderNodeViewModel or TagTypeNodeViewModel or TraitKeyNodeViewModel or TraitKeyFolderNodeViewModel
		        or SceneFolderNodeViewModel { IsSceneRoot: false }
		        or BackgroundNoteNodeViewModel
		        or BackgroundNoteFolderNodeViewModel
		        or LibraryDefinitionFolderNodeViewModel
		        or MetricKeyNodeViewModel
		        or MarkerNodeViewModel
		        or OutcomeNodeViewModel
		        or SceneNodeViewModel
		        or AssetNodeViewModel
		        or AssetFolderNodeViewModel)
		    {
			    manage.Add(ContextFlyouts.Item("Rename", () => BeginRename(node)));
		    }

		    // Open in window exists for scenes, tags and background notes, and each node matches
		    // at most one branch.
		    if (node is SceneNodeViewModel sceneNode)
		    {
			    manage.Add(ContextFlyouts.Item("Open in window", () => OpenSceneInWindow(vm, sceneNode)));
		    }
		    else if (node is TagNodeViewModel tagNode)
		    {
			    manage.Add(ContextFlyouts.Item("Open in window", () => OpenTagInWindow(vm, tagNode)));
		    }
		    else if (node is BackgroundNoteNodeViewModel backgroundNoteNode)
		    {
			    manage.Add(ContextFlyouts.Item("Open in window", () => OpenBackgroundNoteInWindow(vm, backgroundNoteNode)));
		    }

		    if (LibraryViewModel.CanAuthorFolderIcon(node))
		    {
			    manage.Add(new MenuItem { Header = "Set icon…", Command = vm.SetFolderIconCommand, CommandParameter = node });
			    // Clear icon is added only when the folder already has an authored icon; Set icon
			    // does not depend on this.
			    if (node.IconSource is { HasAuthoredIcon: true })
			    {
				    manage.Add(new MenuItem { Header = "Clear icon", Command = vm.ClearFolderIconCommand, CommandParameter = node });
			    }
		    }

		    if (node is RecycledTraitKeyNodeViewModel recycledTraitKey)
		    {
			    // Both restore-to-library commands take the raw id value rather than the node.
			    manage.Add(new MenuItem { Header = "Restore to library", Command = vm.RestoreTraitKeyToRootCommand, CommandParameter = recycledTraitKey.Key.Id.Value });
		    }
		    if (node is RecycledTagTypeNodeViewModel recycledTagType)
		    {
			    manage.Add(new MenuItem { Header = "Restore to library", Command = vm.RestoreTagTypeToTagsCommand, CommandParameter = recycledTagType.TagType.Id.Value });
		    }
		    if (node is RecycledTagFolderNodeViewModel recycledTagFolder)
		    {
			    // Each restore-to-original entry is still shown when the original folder is gone,
			    // but it is disabled and its header says so. The same pattern repeats below for
			    // scene, definition, trait key, tag, background note and asset recycled nodes.
			    var canRestoreIntoOriginalFolder = vm.CanRestoreTagFolderToOriginal(recycledTagFolder.Folder.Id.Value);
			    manage.Add(new MenuItem
			    {
				    Header = canRestoreIntoOriginalFolder ? "Restore to original folder" : "Restore to original folder (folder was deleted)",
				    Command = vm.RestoreTagFolderToOriginalCommand,
				    CommandParameter = recycledTagFolder.Folder.Id.Value,
				    IsEnabled = canRestoreIntoOriginalFolder
			    });
		    }
		    if (node is RecycledSceneFolderNodeViewModel recycledSceneFolder)
		    {
			    var canRestoreIntoOriginalFolder = vm.CanRestoreSceneFolderToOriginal(recycledSceneFolder.Folder.Id.Value);
			    manage.Add(new MenuItem
			    {
				    Header = canRestoreIntoOriginalFolder ? "Restore to original folder" : "Restore to original folder (folder was deleted)",
				    Command = vm.RestoreSceneFolderToOriginalCommand,
				    CommandParameter = recycledSceneFolder.Folder.Id.Value,
				    IsEnabled = canRestoreIntoOriginalFolder
			    });
		    }
		    if (node is RecycledLibraryDefinitionFolderNodeViewModel recycledDefinitionFolder)
		    {
			    var canRestoreIntoOriginalFolder = vm.CanRestoreDefinitionFolderToOriginal(recycledDefinitionFolder.Folder.Id.Value);
			    manage.Add(new MenuItem
			    {
				    Header = canRestoreIntoOriginalFolder ? "Restore to original folder" : "Restore to original folder (folder was deleted)",
				    Command = vm.RestoreDefinitionFolderToOriginalCommand,
				    CommandParameter = recycledDefinitionFolder.Folder.Id.Value,
				    IsEnabled = canRestoreIntoOriginalFolder
			    });
		    }
		    if (node is RecycledTraitKeyFolderNodeViewModel recycledTraitKeyFolder)
		    {
			    var canRestoreIntoOriginalFolder = vm.CanRestoreTraitKeyFolderToOriginal(recycledTraitKeyFolder.Folder.Id.Value);
			    manage.Add(new MenuItem
			    {
				    Header = canRestoreIntoOriginalFolder ? "Restore to original folder" : "Restore to original folder (folder was deleted)",
				    Command = vm.RestoreTraitKeyFolderToOriginalCommand,
				    CommandParameter = recycledTraitKeyFolder.Folder.Id.Value,
				    IsEnabled = canRestoreIntoOriginalFolder
			    });
		    }
		    // A recycled tag gets this entry only when it carries a receipt; without one, no
		    // restore-to-original item is shown.
		    if (node is RecycledTagNodeViewModel { Receipt: not null } recycledTagNode)
		    {
			    var canRestoreIntoOriginalFolder = vm.CanRestoreTagToOriginal(recycledTagNode.Tag.Id.Value);
			    manage.Add(new MenuItem
			    {
				    Header = canRestoreIntoOriginalFolder ? "Restore to original folder" : "Restore to original folder (folder was deleted)",
				    Command = vm.RestoreTagToOriginalFolderCommand,
				    CommandParameter = recycledTagNode.Tag.Id.Value,
				    IsEnabled = canRestoreIntoOriginalFolder
			    });
		    }
		    if (node is RecycledBackgroundNoteFolderNodeViewModel recycledBackgroundNoteFolder)
		    {
			    var canRestoreIntoOriginalFolder = vm.CanRestoreBackgroundNoteFolderToOriginal(recycledBackgroundNoteFolder.Folder.Id.Value);
			    manage.Add(new MenuItem
			    {
				    Header = canRestoreIntoOriginalFolder ? "Restore to original folder" : "Restore to original folder (folder was deleted)",
				    Command = vm.RestoreBackgroundNoteFolderToOriginalCommand,
				    CommandParameter = recycledBackgroundNoteFolder.Folder.Id.Value,
				    IsEnabled = canRestoreIntoOriginalFolder
			    });
		    }
		    if (node is RecycledAssetFolderNodeViewModel recycledAssetFolder)
		    {
			    var canRestoreIntoOriginalFolder = vm.CanRestoreAssetFolderToOriginal(recycledAssetFolder.Folder.Id.Value);
			    manage.Add(new MenuItem
			    {
				    Header = canRestoreIntoOriginalFolder ? "Restore to original folder" : "Restore to original folder (folder was deleted)",
				    Command = vm.RestoreAssetFolderToOriginalCommand,
				    CommandParameter = recycledAssetFolder.Folder.Id.Value,
				    IsEnabled = canRestoreIntoOriginalFolder
			    });
		    }
		    if (node is RecycledAssetNodeViewModel recycledAssetNode)
		    {
			    var canRestoreIntoOriginalFolder = vm.CanRestoreAssetToOriginal(recycledAssetNode.Asset.Id.Value);
			    manage.Add(new MenuItem
			    {
				    Header = canRestoreIntoOriginalFolder ? "Restore to original folder" : "Restore to original folder (folder was deleted)",
				    Command = vm.RestoreAssetToOriginalCommand,
				    CommandParameter = recycledAssetNode.Asset.Id.Value,
				    IsEnabled = canRestoreIntoOriginalFolder
			    });
		    }

		    // Expand and collapse are offered only for nodes with children, and they call the
		    // node's own subtree methods directly.
		    if (node.Children.Count > 0)
		    {
			    manage.Add(ContextFlyouts.Item("Expand all", node.ExpandSubtree));
			    manage.Add(ContextFlyouts.Item("Collapse all", node.CollapseSubtree));
		    }

		    if (LibraryViewModel.CanDelete(node))
		    {
			    // A node that is already recycled is deleted permanently; any other deletable node
			    // goes to the Recycle Bin.
			    var deleteLabel = node is RecycledNodeViewModel ? "Permanently delete" : "Move to Recycle Bin";
			    delete.Add(ContextFlyouts.Item(deleteLabel, () => DeleteAndRestoreFocus(vm, [node], owner)));
		    }

		    items.AddRange(addTarget);
		    // A separator follows a group only when that group and at least one later group are
		    // non-empty. For example, add and delete entries alone give add, separator, delete,
		    // with no leading, trailing or doubled separator.
		    if (addTarget.Count > 0 && (convert.Count > 0 || manage.Count > 0 || delete.Count > 0))
		    {
			    items.Add(new Separator());
		    }

		    items.AddRange(convert);
		    if (convert.Count > 0 && (manage.Count > 0 || delete.Count > 0))
		    {
			    items.Add(new Separator());
		    }

		    items.AddRange(manage);
		    if (manage.Count > 0 && delete.Count > 0)
		    {
			    items.Add(new Separator());
		    }

		    items.AddRange(delete);
	    }

	    // The bulk convert entry requires the view model to accept the whole selection and passes
	    // the full target list to the command.
	    if (hasSelectionContext && LibraryViewModel.CanConvertScenesToBackgroundNotes(deleteTargets))
	    {
		    items.Add(new MenuItem
		    {
			    Header = $"Convert {deleteTargets.Count} scenes to notes",
			    Command = vm.ConvertScenesToBackgroundNotesCommand,
			    CommandParameter = deleteTargets
		    });
	    }

	    // Bulk delete appears only if every target can be deleted; a single target that fails the
	    // check hides the entry.
	    if (hasSelectionContext && deleteTargets.Count > 0 && deleteTargets.All(LibraryViewModel.CanDelete))
	    {
		    // In selection context the single-node block was skipped, so items can hold only the
		    // bulk convert entry; the separator is added only after it.
		    if (items.Count > 0)
		    {
			    items.Add(new Separator());
		    }

		    // If any target is already recycled, the label reads as a permanent delete. With three
		    // targets this gives Permanently delete 3 items, otherwise Move 3 items to Recycle
		    // Bin.
		    var deleteLabel = deleteTargets.Any(target => target is RecycledNodeViewModel)
			    ? $"Permanently delete {deleteTargets.Count} items"
			    : $"Move {deleteTargets.Count} items to Recycle Bin";
		    items.Add(ContextFlyouts.Item(deleteLabel, () => DeleteAndRestoreFocus(vm, deleteTargets, owner)));
	    }

	    // The caller receives the controls in display order and may get an empty list when no
	    // action applies.
	    return items;
    }
}
