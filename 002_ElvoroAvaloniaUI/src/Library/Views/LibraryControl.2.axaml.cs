/*
 * Handles asset picking and import for the library editor, along with inline renaming and context
 * menus in trait trees and the wiring of navigator tree events. Each async import captures the
 * current view model and checks it against Vm again after every await. If the view has moved to
 * another model in the meantime, the staged files go to AssetIntakeStore.TryRetire instead of
 * being registered. Trait-tree actions climb the visual tree from the event source to find the
 * hosting editor and the row they anchor to. Rename focus is posted to the dispatcher at Loaded
 * priority, because the text box only exists once the row has re-laid out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Support;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Assets;

namespace Elvoro.AvaloniaUI.Library.Views;

public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    /// <summary>
    /// Imports one file of the same AssetKind as the missing asset and swaps it in for that asset.
    /// </summary>
    private async Task ReplaceMissingAssetFromFileAsync(LibraryViewModel vm, ImageAsset target)
    {
        var replacement = await AssetImportService.ImportFromFileAsync(TopLevel.GetTopLevel(this),
            vm.ProjectRoot, target.Kind, NoProjectRootWarning, statusNotifications: vm.StatusNotifications);
        // Nothing was imported, so the missing asset stays as it is.
        if (replacement is null) return;
        // The staged copy is retired in two cases: the control switched to another view model
        // during the await, or ReplaceAsset refused the swap. Either way the copy is not left
        // unregistered.
        if (!ReferenceEquals(Vm, vm) || !vm.ReplaceAsset(target, replacement))
        {
            new AssetIntakeStore().TryRetire(replacement.Id, replacement.LocalPath);
            return;
        }

        // The asset list is refreshed only after a successful replacement.
        vm.RefreshAssets();
    }

    /// <summary>
    /// Picks an asset from the project's library; a glyph pick is imported and registered on demand.
    /// </summary>
    private async Task<ImageAsset?> PickImageAssetCoreAsync(AssetKind kind, string? ownerColorHex, string? weight,
        AssetId? excludedAssetId)
    {
        // Without a view model there is no library to pick from, and the finally block below is
        // never reached.
        if (this.Vm is not { } vm) return null;
        try
        {
            // A pick carries either an existing library asset or a glyph key that still has to be
            // imported.
            var pick = await PickAssetAsync(kind, ownerColorHex, weight, excludedAssetId);
            if (pick is null) return null;
            // An existing asset needs no import; the finally block still refreshes the list.
            if (pick.Asset is not null) return pick.Asset;
            // A pick with neither an asset nor a glyph key yields nothing.
            if (pick.GlyphKey is null) return null;

            var imported = await AssetImportService.ImportGlyphPickAsync(
                pick, vm.ProjectRoot, NoProjectRootWarning, vm.StatusNotifications);
            if (imported is null) return null;
            // Same stale-model check as the file import, done after the glyph import's await.
            if (!ReferenceEquals(Vm, vm))
            {
                new AssetIntakeStore().TryRetire(imported.Id, imported.LocalPath);
                return null;
            }

            vm.RegisterImportedAsset(imported);
            return imported;
        }
        finally
        {
            // Runs on every exit path, including the early returns and exceptions, and always on
            // the captured model, even if Vm has changed.
            vm.RefreshAssets();
        }
    }

    /// <summary>
    /// Imports files one by one into a staging list, then registers them together only if the view
    /// model is still current.
    /// </summary>
    private async Task<IReadOnlyList<ImageAsset>> ImportImageFilesAsync(
        LibraryViewModel vm, IReadOnlyList<IStorageFile> files, AssetKind importKind)
    {
        // Filled only after registration, so the finally block refreshes only when assets were
        // actually added.
        var imported = new List<ImageAsset>(files.Count);
        var intake = new AssetIntakeStore();
        try
        {
            var staged = new List<ImageAsset>(files.Count);
            foreach (var file in files)
            {
                // Once the model is swapped, no further files are imported; anything already
                // staged is retired below.
                if (!ReferenceEquals(Vm, vm)) break;
                var asset = await AssetImportService.ImportStorageFileAsync(
                    file, vm.ProjectRoot, importKind, NoProjectRootWarning, false, statusNotifications: vm.StatusNotifications);
                if (asset is not null) staged.Add(asset);
            }

            // Retire staged files if the vm changed while the import was running.
            if (!ReferenceEquals(Vm, vm))
            {
                foreach (var asset in staged)
                    intake.TryRetire(asset.Id, asset.LocalPath);
                return [];
            }

            // All staged assets are registered in one call. For example, three dropped files with
            // one failed import register two assets.
            vm.RegisterImportedAssets(staged);
            imported.AddRange(staged);
            return imported;
        }
        finally
        {
            // On the retire path, imported is still empty, so no refresh happens there.
            if (imported.Count > 0 && ReferenceEquals(Vm, vm))
                vm.RefreshAssets();
        }
    }

    /// <summary>Context-aware picker for colored-icon fields: previews are tinted with the node color.</summary>
    private Task<AssetPick?> PickIconAsync(string? initialColorHex, string? initialWeight)
        => PickAssetAsync(AssetKind.Icon, initialColorHex, initialWeight);

    /// <summary>Shared picker: seeds the grid from the project's library and can import a file,
    /// registering the result.</summary>
    private async Task<AssetPick?> PickAssetAsync(
        AssetKind importKind,
        string? initialColorHex,
        string? initialWeight,
        AssetId? excludedAssetId = null)
    {
        if (this.Vm is not { } vm) return null;
        var topLevel = TopLevel.GetTopLevel(this);
        // The grid lists only available assets. A non-null excludedAssetId also drops that one
        // asset, while null shows every available asset.
        return await AssetLibraryDialog.ShowAsync(
            topLevel,
            vm.Manager.GetAllAssets().Where(a =>
                a.IsAvailable && (!excludedAssetId.HasValue || a.Id != excludedAssetId.Value)).ToList(),
            () => ImportFromFileAndRegisterAsync(topLevel, vm, importKind),
            initialColorHex,
            initialWeight);
    }

    /// <summary>
    /// Backs the dialog's import button. The file picker may return several assets; all are
    /// registered, and the first becomes the pick.
    /// </summary>
    private async Task<ImageAsset?> ImportFromFileAndRegisterAsync(TopLevel? topLevel, LibraryViewModel vm, AssetKind importKind)
    {
        var imported = await AssetImportService.ImportFilesAsync(topLevel,
            vm.ProjectRoot, importKind, NoProjectRootWarning, vm.StatusNotifications);
        if (imported.Count == 0) return null;

        // Retire staged files if the vm changed while the picker was open.
        if (!ReferenceEquals(Vm, vm))
        {
            var intake = new AssetIntakeStore();
            foreach (var asset in imported)
                intake.TryRetire(asset.Id, asset.LocalPath);
            return null;
        }

        vm.RegisterImportedAssets(imported);
        // Indexing is valid because an empty result returned null above.
        return imported[0];
    }

    /// <summary>
    /// Passed to the import service as the callback for a project without a directory; the dialog
    /// task is not awaited.
    /// </summary>
    private void NoProjectRootWarning() => ShowBlockedAsync(
        "Save the project before importing images. The project directory is not set yet.");

    /// <summary>
    /// Commits on the nearest ancestor whose DataContext is ICommittable; when there is none, the
    /// null-conditional call does nothing.
    /// </summary>
    private static void OnEditorPaneLostFocus(object? sender, RoutedEventArgs e) =>
         // Leaving the pane persists every pending edit, however it was left (a lost
         // focus, not only Enter/Tab).
         VisualTreeSearch.FindAncestorDataContext<ICommittable>(e.Source)?.CommitAllEdits();

    // Rename in place: double-tapping a trait folder swaps its row for a text box pre-filled
    // with the name.
    private void OnTraitRenameCommitted(object? sender, Nav.InlineRenameEventArgs e)
    {
        // The IsEditing check makes a second commit, for example one after a cancel, do nothing.
        if (e.Item is not TraitFolderNodeViewModel folder || !folder.IsEditing) return;
        folder.IsEditing = false;
        // Editing ends even if no host is found; in that case the name change is simply not
        // applied.
        FindTraitTreeContext(e.Source).Host?.RenameFolder(folder.Id, folder.EditingName);
        e.Handled = true;
    }

    private void OnTraitRenameCanceled(object? sender, Nav.InlineRenameEventArgs e)
    {
        // Canceling only leaves edit mode; EditingName is not written back to the folder.
        if (e.Item is not TraitFolderNodeViewModel folder) return;
        folder.IsEditing = false;
        e.Handled = true;
    }

    private void OnEditorPaneDoubleTapped(object? sender, TappedEventArgs e)
    {
        // EditingName is seeded before IsEditing turns on, so the box appears with the current
        // name.
        if (VisualTreeSearch.FindAncestorDataContext<TraitFolderNodeViewModel>(e.Source) is not { } folder) return;
        folder.EditingName = folder.Name;
        folder.IsEditing = true;
        // Focus waits for Loaded priority because the RenameBox is created only after the row's
        // template swaps in.
        Dispatcher.UIThread.Post(() => FocusTraitRenameBox(folder), DispatcherPriority.Loaded);
        e.Handled = true;
    }

    private void OnTraitTreeContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Only requests raised inside a trait TreeView are handled; FindTraitTreeView skips
        // NavTree.
        if (FindTraitTreeView(e.Source) is null) return;
        var (host, anchorId) = FindTraitTreeContext(e.Source);
        if (host is null) return;

        // Right-clicking a row inside a multi-selection offers removal of the whole
        // selection; right-clicking an unselected row acts on that row alone (and
        // offers the add commands anchored there).
        var selected = FindTraitTreeView(e.Source)?.SelectedItems?
            .OfType<LibraryNodeViewModel>().Select(n => n.Id).ToList() ?? [];
        // Example: with rows A, B and C selected, right-clicking B removes all three, while
        // right-clicking an unselected D acts on D alone. A single selected row never counts as a
        // selection.
        var forSelection =
            selected.Count > 1 && anchorId != Guid.Empty && selected.Contains(anchorId);
        // If no trait or folder lies above the click, the anchor is Guid.Empty and no Remove item
        // is offered.
        List<Guid> removeIds = forSelection ? selected : anchorId != Guid.Empty ? [anchorId] : [];

        // Three menu groups, joined below with separators: add commands, rename commands and
        // removal.
        var shared = new List<Control>();
        var itemOnly = new List<Control>();
        var danger = new List<Control>();
        if (!forSelection)
        {
            // The add-trait submenu appears only when the host has entries left to add.
            if (host.AvailableTraitEntries.Count > 0)
                shared.Add(TraitAddMenuBuilder.Build(host, anchorId, EditorPane));
            var addFolder = new MenuItem { Header = "Add folder" };
            var capturedAnchorForNew = anchorId;
            addFolder.Click += (_, _) => host.AddFolderAfter("New Folder", capturedAnchorForNew);
            shared.Add(addFolder);
            // Folder or leaf is decided by finding an ancestor row whose view model has the anchor
            // id.
            if (IsTraitFolder(e.Source, anchorId))
            {
                var capturedFolderId = anchorId;
                itemOnly.Add(ContextFlyouts.Item("Rename",
                    () => BeginTraitRename(e.Source, capturedFolderId)));
            }

            if (IsTraitLeaf(e.Source, anchorId))
            {
                var capturedId = anchorId;
                itemOnly.Add(ContextFlyouts.Item("Rename trait",
                    () => BeginTraitKeyRenameFromContext(e.Source, capturedId)));
            }
        }

        // Removal, whether of the selection or the single clicked row.
        if (removeIds.Count > 0)
        {
            if (forSelection)
            {
                var capturedIds = removeIds.ToList();
                var removeMany = new MenuItem { Header = $"Remove {capturedIds.Count} items" };
                removeMany.Click += (_, _) => host.RemoveTraitItems(capturedIds);
                danger.Add(removeMany);
            }
            else
            {
                var capturedId = anchorId;
                var remove = new MenuItem { Header = "Remove" };
                remove.Click += (_, _) => host.RemoveTraitItem(capturedId);
                danger.Add(remove);
            }
        }

        var flyout = new List<Control>();
        flyout.AddRange(shared);
        // A separator goes only between non-empty groups. For example, shared plus danger with no
        // itemOnly entries gives one separator.
        if (shared.Count > 0 && (itemOnly.Count > 0 || danger.Count > 0))
            flyout.Add(new Separator());
        flyout.AddRange(itemOnly);
        if (itemOnly.Count > 0 && danger.Count > 0) flyout.Add(new Separator());
        flyout.AddRange(danger);
        // The event is marked handled only when a flyout was actually shown.
        if (ContextFlyouts.Show(EditorPane, flyout) is not null)
            e.Handled = true; // give the tree surface its own menu, not the app's
    }

    private static bool IsTraitFolder(object? source, Guid id) =>
        id != Guid.Empty && VisualTreeSearch.FindAncestorDataContext<TraitFolderNodeViewModel>(source, fn => fn.Id == id) is not null;

    /// <summary>
    /// Finds the nearest TreeView above the source, passing over the navigator tree named NavTree.
    /// </summary>
    private static TreeView? FindTraitTreeView(object? source) =>
        VisualTreeSearch.FindAncestor<TreeView>(source, t => t.Name != "NavTree");

    /// <summary>
    /// Does the same as the double-tap path, but targets the folder chosen from the context menu by
    /// its id.
    /// </summary>
    private void BeginTraitRename(object? source, Guid folderId)
    {
        if (VisualTreeSearch.FindAncestorDataContext<TraitFolderNodeViewModel>(source, a => a.Id == folderId) is not { } folder) return;
        folder.EditingName = folder.Name;
        folder.IsEditing = true;
        Dispatcher.UIThread.Post(() => FocusTraitRenameBox(folder), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Focuses the text box named RenameBox whose data context is this folder.
    /// </summary>
    private void FocusTraitRenameBox(TraitFolderNodeViewModel node)
        => VisualTreeSearch.FocusNamedBox(EditorPane, "RenameBox", node);

    private static bool IsTraitLeaf(object? source, Guid id) =>
        id != Guid.Empty && VisualTreeSearch.FindAncestorDataContext<TraitEditorViewModel>(source, te => te.Id == id) is not null;

    /// <summary>
    /// Trait leaves enter rename through BeginRename, then focus their own TraitKeyRenameBox once
    /// laid out.
    /// </summary>
    private void BeginTraitKeyRenameFromContext(object? source, Guid traitId)
    {
        if (VisualTreeSearch.FindAncestorDataContext<TraitEditorViewModel>(source, a => a.Id == traitId) is not { } node) return;
        node.BeginRename();
        Dispatcher.UIThread.Post(() => FocusTraitKeyRenameBox(node), DispatcherPriority.Loaded);
    }

    private void FocusTraitKeyRenameBox(TraitEditorViewModel node)
        => VisualTreeSearch.FocusNamedBox(EditorPane, "TraitKeyRenameBox", node);

    /// <summary>
    /// Same commit as OnTraitRenameCommitted, but started from the text box itself.
    /// </summary>
    private void CommitTraitRename(TextBox box)
    {
        if (box.DataContext is not TraitFolderNodeViewModel folder || !folder.IsEditing) return;
        folder.IsEditing = false;
        FindTraitTreeContext(box).Host?.RenameFolder(folder.Id, folder.EditingName);
    }

    // The editor hosting a trait tree, and the id a context menu anchors to: the nearest
    // trait or trait folder above the source.
    private static (ITraitTreeHost? Host, Guid AnchorId) FindTraitTreeContext(object? source)
    {
        ITraitTreeHost? host = null;
        Guid anchorId = Guid.Empty;
        // Walks from the source up to the visual root.
        for (Visual? v = source as Visual; v != null; v = v.GetVisualParent())
        {
            // The anchor is the first trait or folder met on the way up. For example, a click on
            // text inside trait T in folder F anchors to T, not F.
            if (anchorId == Guid.Empty)
            {
                if (v is { DataContext: TraitEditorViewModel te }) anchorId = te.Id;
                else if (v is { DataContext: TraitFolderNodeViewModel folder }) anchorId = folder.Id;
            }

            // The walk stops at the first host; if none is found, the anchor is still returned,
            // paired with a null host.
            if (v is { DataContext: ITraitTreeHost found })
            {
                host = found;
                break;
            }
        }

        return (host, anchorId);
    }

    private void HookNavigator()
    {
        // Drag reordering with half-row placement is turned on for both NavTree and CategoryRail.
        TreeReorder.SetEnabled(NavTree, true);
        TreeReorder.SetUseHalfRowPlacement(NavTree, true);

        TreeReorder.SetEnabled(CategoryRail, true);
        TreeReorder.SetUseHalfRowPlacement(CategoryRail, true);
        // Both routing phases with handledEventsToo let the rail build its menu even when a child
        // already handled the request.
        CategoryRail.AddHandler(InputElement.ContextRequestedEvent, OnCategoryRailContextRequested,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel, handledEventsToo: true);

        HookNavTree();
        HookBinRestoreDrag();
        HookSearchCollapse();
    }

    private void OnSelectionRevealRequested(LibraryNodeViewModel node)
    {
        // Defer until the selected item's container has been laid out.
        Dispatcher.UIThread.Post(() =>
        {
            // Recycled nodes are shown in BinList rather than in the tree, so that list is
            // selected and scrolled instead.
            if (node is RecycledNodeViewModel)
            {
                BinList.SelectedItem = node;
                // Only realized containers are searched; if the item has no container yet, nothing
                // scrolls.
                if (BinList.GetVisualDescendants()
                    .OfType<ListBoxItem>()
                    .FirstOrDefault(item => ReferenceEquals(item.DataContext, node))
                    is { } bin) bin.BringIntoView();
                return;
            }

            if (NavTree.GetVisualDescendants().OfType<TreeViewItem>()
                .FirstOrDefault(item => ReferenceEquals(item.DataContext, node))
                is { } tree) tree.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private void HookNavTree()
    {
        NavTree.DoubleTapped += OnTreeDoubleTapped;
        // The tunnel phase with handledEventsToo lets the tree see key presses before, and
        // regardless of, its child controls.
        NavTree.AddHandler(InputElement.KeyDownEvent, OnTreeKeyDown, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        NavTree.AddHandler(InlineRenameSlot.RenameCommittedEvent, OnRenameCommitted);
        NavTree.AddHandler(InlineRenameSlot.RenameCanceledEvent, OnRenameCanceled);

        NavTree.AddHandler(InputElement.ContextRequestedEvent, OnTreeContextRequested,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel, handledEventsToo: true);

        // Asset import by file drop.
        NavTree.AddHandler(DragDrop.DragOverEvent, OnAssetFileDragOver, RoutingStrategies.Tunnel, handledEventsToo: true);
        NavTree.AddHandler(DragDrop.DropEvent, OnAssetFileDrop, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Registered without handledEventsToo, so it does not fire for presses that are already
        // handled.
        NavTree.AddHandler(InputElement.PointerPressedEvent, OnTreeRightClickPointerPressed, RoutingStrategies.Tunnel);
    }

    /// <summary>Offers a copy when a file drag carries an accepted image file onto a valid drop target.</summary>
    private void OnAssetFileDragOver(object? sender, DragEventArgs args)
    {
        // A copy is offered only when both checks pass: the drop point resolves to a target and
        // the drag carries an accepted image file.
        var accepted = ResolveAssetFileDropTarget(args) is not null
            && ImageFileDrop.CarriesAcceptedFile(args.DataTransfer);
        args.DragEffects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        // The event is marked handled whether or not the drop is accepted.
        args.Handled = true;
    }
}
