/*
 * Lets the user drag a grip to resize the editor host, and builds the right-click menus for the
 * library tree, trait tree, asset folders, scenes, tags and background notes. Each menu builder
 * creates a new ContextMenuControl, fills its ItemsSource with MenuItems whose commands capture
 * the node or id seen when the menu opened, and opens it at once. The grip handlers share the drag
 * fields for the active grip, start X, start width and maximum, so only the grip that started a
 * drag reacts to later moves and releases. FocusAfterLibraryDelete restores keyboard focus in a
 * deferred dispatcher callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Library.Views;

public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    /// <summary>
    /// Builds a new StackPanel each time the template is used, so this one static template never
    /// hands the same panel to two item controls.
    /// </summary>
    private static readonly ITemplate<Panel?> StackItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel());

    /// <summary>
    /// Width changes by twice the pointer travel, in the direction set by sign. With sign -1, a
    /// start width of 700 and a drag 50 px to the right, the new width is 700 - 100 = 600.
    /// </summary>
    private void WireEditorWidthGrip(Control grip, double sign)
    {
        grip.PointerPressed += (_, args) =>
        {
            // Only a left-button press starts a drag; other buttons leave the event unhandled.
            if (!args.GetCurrentPoint(grip).Properties.IsLeftButtonPressed)
                return;

            _activeEditorWidthGrip = grip;
            // Measured against the top level rather than the grip, because the grip's own position
            // can shift as the host resizes; falls back to this control when there is no top
            // level.
            _editorWidthDragStartX = args.GetPosition(TopLevel.GetTopLevel(grip) ?? this).X;
            _editorWidthDragStartWidth = ActiveEditorHost.Bounds.Width;
            // The allowed maximum is read once at press and held for the whole drag.
            _editorWidthDragMaximum = AvailableEditorWidth();
            // Capturing the pointer keeps move and release events coming to this grip even after
            // the pointer leaves it.
            args.Pointer.Capture(grip);
            args.Handled = true;
        };
        grip.PointerMoved += (_, args) =>
        {
            // Ignores moves unless this grip began the drag, and also when no width is available.
            if (!ReferenceEquals(_activeEditorWidthGrip, grip) || _editorWidthDragMaximum <= 0d)
                return;

            var deltaX = args.GetPosition(TopLevel.GetTopLevel(grip) ?? this).X - _editorWidthDragStartX;
            // The floor is 480 but never above the maximum, so Clamp always gets min <= max. With
            // a maximum of 300 the range is [300, 300] and the width stays fixed at 300.
            var minimum = Math.Min(480d, _editorWidthDragMaximum);
            _preferredEditorWidth = Math.Clamp(_editorWidthDragStartWidth + sign * 2d * deltaX, minimum, _editorWidthDragMaximum);
            ActiveEditorHost.Width = _preferredEditorWidth;
        };
        // Releasing clears the active grip and the capture, so later moves are ignored until the
        // next press.
        grip.PointerReleased += (_, args) =>
        {
            if (!ReferenceEquals(_activeEditorWidthGrip, grip))
                return;

            _activeEditorWidthGrip = null;
            args.Pointer.Capture(null);
        };
        // Ends the drag when capture is lost without a release, so the grip does not stay active.
        grip.PointerCaptureLost += (_, _) =>
        {
            if (ReferenceEquals(_activeEditorWidthGrip, grip))
                _activeEditorWidthGrip = null;
        };
    }

    /// <summary>
    /// The folder anchor is Guid.Empty when the clicked row is not a folder node. AddFolderAfter
    /// then receives that empty id.
    /// </summary>
    private void TraitFolderRowContextMenuRequested(ITraitTreeHost host, ContextRequestedEventArgs e)
    {
        var capturedAnchorForNew = (e.Source as Control)?.DataContext is TraitNodeViewModel tn ? tn.Id : Guid.Empty;

        var root = new ContextMenuControl();
        var newFolderItem = new MenuItem { Header = "New Folder" };
        newFolderItem.Click += (_, _) => host.AddFolderAfter("New Folder", capturedAnchorForNew);
        var menuItems = new List<object> { newFolderItem };

        // A folder row gets the folder rename and an item row gets the key rename. Rows with an
        // empty id get no Rename entry.
        if ((e.Source as Control)?.DataContext is TraitNodeViewModel r1 && r1.Id != Guid.Empty)
        {
            var capturedFolderId = r1.Id;
            menuItems.Add(new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginTraitRename(e.Source, capturedFolderId)) });
        }
        else if ((e.Source as Control)?.DataContext is TraitItemViewModel tim && tim.Id != Guid.Empty)
        {
            var capturedId = tim.Id;
            menuItems.Add(new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginTraitKeyRenameFromContext(e.Source, capturedId)) });
        }

        // A folder is removed through the list-based RemoveTraitItems and a single item through
        // RemoveTraitItem. Only rows with a non-empty id get a remove entry.
        if ((e.Source as Control)?.DataContext is TraitNodeViewModel r2 && r2.Id != Guid.Empty)
        {
            var capturedIds = new List<Guid> { r2.Id };
            var removeFolderItem = new MenuItem { Header = "Remove Folder" };
            removeFolderItem.Click += (_, _) => host.RemoveTraitItems(capturedIds);
            menuItems.Add(removeFolderItem);
        }
        else if ((e.Source as Control)?.DataContext is TraitItemViewModel r3 && r3.Id != Guid.Empty)
        {
            var capturedId = r3.Id;
            var removeItem = new MenuItem { Header = "Remove" };
            removeItem.Click += (_, _) => host.RemoveTraitItem(capturedId);
            menuItems.Add(removeItem);
        }

        root.ItemsSource = menuItems;
        root.IsOpen = true;
        // Marking the request handled stops it from routing further once this menu is open.
        e.Handled = true;
    }

    private void LibraryTreeContextRequested(LibraryViewModel vm, LibraryNodeViewModel node, Control owner, IReadOnlyList<LibraryNodeViewModel> deleteTargets)
    {
        // A container tag type offers only one entry per child tag type. Each entry runs
        // AddFolderCommand with that type as parameter.
        if (node is TagTypeNodeViewModel trType && trType.IsContainer)
        {
            var rootF = new ContextMenuControl
            {
                ItemsSource = trType.Children.OfType<TagTypeNodeViewModel>().Select(type =>
                {
                    var mi = new MenuItem();
                    mi.Header = type.Name;
                    mi.Command = vm.AddFolderCommand;
                    mi.CommandParameter = type;
                    return (Control)mi;
                }).ToArray()
            };
            rootF.IsOpen = true;
        }
        else
        {
            // Rename and Delete are the base menu. Recycled and asset folder nodes keep exactly
            // this.
            var root = new ContextMenuControl
            {
                ItemsSource = new object[]
                {
                    new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginRename(node)) },
                    new MenuItem { Header = "Delete", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, [node], owner)) }
                }
            };

            if (node is not RecycledNodeViewModel && node is not AssetFolderNodeViewModel)
            {
                // A top-level tag type outside a trait folder may restore default tag types that
                // are missing among its children, matched by name ignoring case.
                if (node is TagTypeNodeViewModel trNode && !trNode.IsContainer && trNode.TraitTagFolder == null)
                {
                    var defaultTypes = TagTypeNodeViewModel.GetDefaultTagTypes();
                    var availableTypes = defaultTypes.Where(d => !node.Children.Any(c => c is TagTypeNodeViewModel existing && string.Equals(existing.Name, d.Name, StringComparison.OrdinalIgnoreCase))).ToList();

                    // One missing default gives a single Restore entry placed before Rename.
                    // Several are appended after Delete. With none missing, the menu keeps only
                    // the base Rename and Delete.
                    if (availableTypes.Count == 1)
                    {
                        root.ItemsSource = new object[]
                        {
                            new MenuItem { Header = "New Folder", Command = vm.AddFolderCommand, CommandParameter = node },
                            new MenuItem { Header = "New Tag Folder", Command = vm.AddFolderCommand, CommandParameter = node },
                            new MenuItem { Header = "Restore " + availableTypes[0].Name, Command = vm.RestoreDefaultTagTypeCommand, CommandParameter = availableTypes[0] },
                            new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginRename(node)) },
                            new MenuItem { Header = "Delete", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, [node], owner)) }
                        };
                    }
                    else if (availableTypes.Count > 1)
                    {
                        root.ItemsSource = new object[]
                        {
                            new MenuItem { Header = "New Folder", Command = vm.AddFolderCommand, CommandParameter = node },
                            new MenuItem { Header = "New Tag Folder", Command = vm.AddFolderCommand, CommandParameter = node },
                            new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginRename(node)) },
                            new MenuItem { Header = "Delete", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, [node], owner)) }
                        }.Concat(availableTypes.Select(defaultType =>
                        {
                            var mi = new MenuItem();
                            mi.Header = "Restore " + defaultType.Name;
                            mi.Command = vm.RestoreDefaultTagTypeCommand;
                            mi.CommandParameter = defaultType;
                            return (Control)mi;
                        })).ToArray();
                    }
                }
                else
                {
                    root.ItemsSource = new object[]
                    {
                        new MenuItem { Header = "New Folder", Command = vm.AddFolderCommand, CommandParameter = node },
                        new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginRename(node)) },
                        new MenuItem { Header = "Delete", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, [node], owner)) }
                    };
                }
            }

            // Each branch above assigns an object[], so the cast holds. With 3 selected targets
            // this appends "Delete 3 Items", which deletes all of them together.
            if (deleteTargets.Count > 1)
            {
                var otherItems = (root.ItemsSource as object[])!.ToList();
                otherItems.Add(new MenuItem { Header = "Delete " + deleteTargets.Count + " Items", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, deleteTargets, owner)) });
                root.ItemsSource = otherItems.ToArray();
            }
            root.IsOpen = true;
        }
    }

    private void AssetFolderContextRequested(LibraryViewModel vm, (AssetFolder Folder, int? Insert) assetImportTarget, AssetFolderNodeViewModel n, AssetFolderNodeViewModel folderNode, Control owner)
    {
        var folderId = folderNode.Value.Id;
        // Both imports target folderNode's id and the captured insert position. The returned task
        // is discarded, so the menu command returns right away.
        var mi3 = new MenuItem { Header = "Import Image(s)...", Command = new RelayCommand(() => _ = ImportAssetIntoFolderAsync(vm, folderId, AssetKind.Image, assetImportTarget.Insert)) };
        var mi4 = new MenuItem { Header = "Import Voice Asset(s)...", Command = new RelayCommand(() => _ = ImportAssetIntoFolderAsync(vm, folderId, AssetKind.Voiceover, assetImportTarget.Insert)) };
        // Delete acts on n, while the imports use folderNode's id.
        var mi5 = new MenuItem { Header = "Delete", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, [n], owner)) };

        var root = new ContextMenuControl
        {
            ItemsSource = new object[]
            {
                mi3, mi4, new Separator(), mi5
            }
        };
        root.IsOpen = true;
    }

    private void SceneNodeContextRequested(LibraryViewModel vm, SceneNodeViewModel sceneNode, Control owner)
    {
        // The scene menu offers opening in a separate window, rename and delete. Each command
        // captures sceneNode.
        var mi = new MenuItem { Header = "Open in New Window", Command = new RelayCommand(() => OpenSceneInWindow(vm, sceneNode)) };
        var mi2 = new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginRename(sceneNode)) };
        var mi3 = new MenuItem { Header = "Delete", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, [sceneNode], owner)) };

        var root = new ContextMenuControl
        {
            ItemsSource = new object[] { mi, mi2, mi3 }
        };
        root.IsOpen = true;
    }

    private void TagNodeContextRequested(LibraryViewModel vm, TagNodeViewModel tagNode, Control owner)
    {
        // Same three actions as the scene menu, applied to the tag node.
        var mi = new MenuItem { Header = "Open in New Window", Command = new RelayCommand(() => OpenTagInWindow(vm, tagNode)) };
        var mi3 = new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginRename(tagNode)) };
        var mi4 = new MenuItem { Header = "Delete", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, [tagNode], owner)) };

        var root = new ContextMenuControl
        {
            ItemsSource = new object[] { mi, mi3, mi4 }
        };
        root.IsOpen = true;
    }

    private void BackgroundNoteNodeContextRequested(LibraryViewModel vm, BackgroundNoteNodeViewModel backgroundNoteNode, Control owner)
    {
        // Same three actions, applied to the background note node.
        var mi = new MenuItem { Header = "Open in New Window", Command = new RelayCommand(() => OpenBackgroundNoteInWindow(vm, backgroundNoteNode)) };
        var mi2 = new MenuItem { Header = "Rename", Command = new RelayCommand(() => BeginRename(backgroundNoteNode)) };
        var mi3 = new MenuItem { Header = "Delete", Command = new RelayCommand(() => DeleteAndRestoreFocus(vm, [backgroundNoteNode], owner)) };

        var root = new ContextMenuControl
        {
            ItemsSource = new object[] { mi, mi2, mi3 }
        };
        root.IsOpen = true;
    }

    /// <summary>
    /// Posted at Input priority so the search runs later, not inside the delete call. Without a
    /// survivor id, focus goes straight to owner.
    /// </summary>
    private static void FocusAfterLibraryDelete(LibraryViewModel vm, Control owner, Guid? survivorId)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (survivorId is { } id)
            {
                // Looks for the first TreeViewItem or ListBoxItem under owner whose node id equals
                // the survivor's.
                var item = owner.GetVisualDescendants().OfType<Control>().FirstOrDefault(candidate =>
                    candidate is TreeViewItem or ListBoxItem &&
                    candidate.DataContext is LibraryNodeViewModel candidateNode &&
                    candidateNode.Id == id);
                // If no row matches, or it refuses focus, control falls through and owner takes
                // focus instead.
                if (item is not null && item.Focus())
                    return;
            }

            owner.Focus();
        }, DispatcherPriority.Input);
    }
}
