using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Hierarchy;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Support;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Assets;

namespace Elvoro.AvaloniaUI.Library.Views;

public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    /// <summary>
    /// Drop loose image files onto the active <b>2D</b> or <b>3D</b> asset-root tree (empty
    /// canvas or an asset node). Non-image files are rejected.
    /// </summary>
    private void OnAssetFileDrop(object sender, DragEventArgs args)
    {
        LibraryViewModel? vm = Vm;
        if (vm is null || ResolveAssetFileDropTarget(args) is not { } target)
        {
            args.DragEffects = DragDropEffects.None;
            return;
        }

        IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> accepted =
            ImageFileDrop.AcceptedFiles(args.DataTransfer);
        if (accepted.Count == 0)
        {
            args.DragEffects = DragDropEffects.None;
            return;
        }

        args.DragEffects = DragDropEffects.Copy;
        args.Handled = true;
        // Fire-and-forget: the drop handler must return synchronously, so the async import runs
        // detached and reports its own failures through the log.
        _ = RunAssetFileDropAsync(vm, target, accepted);
    }

    private async Task RunAssetFileDropAsync(
        LibraryViewModel vm,
        (AssetKind Kind, Guid FolderId, bool RootTarget) target,
        IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> files)
    {
        try
        {
            IReadOnlyList<ImageAsset> imported = await ImportImageFilesAsync(vm, files, target.Kind);
            // Vm can be replaced while the import is awaited; moving assets through a view model
            // that is no longer current would touch the wrong library, so the result is dropped.
            // Root drops also stop here.
            if (!ReferenceEquals(Vm, vm) || target.RootTarget)
            {
                return;
            }

            // Root drops keep the imports where the library placed them; folder drops
            // move the imports of the target kind into that folder.
            List<Guid> importedIds = imported
                .Where(asset => asset.Kind == target.Kind)
                .Select(asset => asset.Id.Value)
                .ToList();
            if (importedIds.Count > 0)
            {
                vm.Reorder(importedIds, target.FolderId, ReorderPlacement.Into);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not the message.
            Log.LogError("Library asset-file drop failed ({ExceptionType})", ex.GetType().Name);
        }
    }

    private (AssetKind Kind, Guid FolderId, bool RootTarget)? ResolveAssetFileDropTarget(DragEventArgs args)
    {
        if (Vm is not { ActiveAssetKind: { } kind } vm || vm.ActiveCategory is not { } category)
        {
            return null;
        }

        // A hit on empty canvas (no node) means the kind's root. Nodes of the other kind, or any
        // other node type, give null and refuse the drop.
        AssetFolder? folder = NodeFrom(NavTree.InputHitTest(args.GetPosition(NavTree))) switch
        {
            AssetFolderNodeViewModel f when f.Folder.Kind == kind => f.Folder,
            AssetNodeViewModel a when a.Asset.Kind == kind => vm.Manager.FindContainingAssetFolder(a.Asset.Id.Value),
            null => vm.Manager.RootFor(kind),
            _ => null,
        };
        if (folder is null)
        {
            return null;
        }

        AssetFolder root = vm.Manager.RootFor(kind);
        // A root target reports the active category's group id instead of the folder id, and the
        // caller uses the flag to skip the move step.
        return ReferenceEquals(folder, root)
            ? (kind, category.Group.Id, true)
            : (kind, folder.Id.Value, false);
    }

    private void HookBinRestoreDrag()
    {
        // Bin→tree: dragging a deleted item onto the navigator tree restores it.
        TreeReorder.SetDragSource(NavTree, BinList);
        // Guid.Empty is the fallback id when no view model is attached.
        TreeReorder.SetFallbackTarget(NavTree, () => Vm?.NavigatorFallbackTargetId ?? Guid.Empty);
        NavTree.PointerMoved += OnDragSpringLoad;
        // Direct plus Bubble routing catches requests raised on the list itself as well as ones
        // from its items.
        BinList.AddHandler(InputElement.ContextRequestedEvent, OnBinContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void OnRecycledFolderSelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs args)
    {
        // Mirrors the recycled-folder tree's selection into the view model.
        if (sender is HierarchyTreeControl tree && tree.SelectedItem is LibraryNodeViewModel node && Vm is { } vm)
        {
            vm.Selected = node;
        }
    }

    private void OnDragSpringLoad(object? sender, PointerEventArgs e)
    {
        // While the navigator tree is mid-drag, hovering over a category in the rail switches the active tree so
        // the user can drop into a different category without releasing the drag. The tree's captured pointer
        // means InputHitTest against the tree wouldn't find the rail; do a manual coordinate two-step instead.
        if (!ReferenceEquals(e.Pointer.Captured, NavTree))
        {
            return;
        }

        // Rail-relative coordinates are bounds-checked by hand because the captured pointer keeps
        // ordinary hit testing on the tree.
        Point p = e.GetPosition(CategoryRail);
        if (p.X < 0 || p.Y < 0 || p.X > CategoryRail.Bounds.Width || p.Y > CategoryRail.Bounds.Height)
        {
            return;
        }

        if (CategoryRail.InputHitTest(p) is not Visual hit)
        {
            return;
        }

        if (VisualTreeSearch.FindAncestorDataContext<LibraryCategory>(hit) is not { } category)
        {
            return;
        }

        // Assigning the same category again is skipped so the active tree is not rebuilt on every
        // pointer move.
        if (Vm is { } vm && !ReferenceEquals(vm.ActiveCategory, category))
        {
            vm.ActiveCategory = category;
        }
    }

    private static LibraryNodeViewModel? NodeFrom(object? source) => VisualTreeSearch.FindAncestorDataContext<LibraryNodeViewModel>(source);

    private void HookSearchCollapse()
    {
        // Icon-button expand / collapse: clicking the search icon reveals the TextBox
        // and focuses it; losing focus while empty hides it again. Escape also collapses
        // when the field is empty so keyboard users have the same affordance.
        SearchIconButton.Click += (_, _) => ExpandSearch();
        SearchBox.LostFocus += (_, _) => CollapseSearchIfEmpty();
        SearchBox.AddHandler(InputElement.KeyDownEvent, OnSearchBoxKeyDown, RoutingStrategies.Bubble);
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape collapses only an empty field; with text present it is left to the TextBox.
        if (e.Key != Key.Escape || !string.IsNullOrEmpty(SearchBox.Text))
        {
            return;
        }
        CollapseSearchIfEmpty();
        e.Handled = true;
    }

    private void OnSearchIconClicked(object? sender, RoutedEventArgs e) => ExpandSearch();

    private void ExpandSearch()
    {
        SetSearchExpanded(true);
        // Focus is posted at Loaded priority so it runs after the TextBox becomes visible and is
        // laid out; focusing straight away would hit a control that is still hidden.
        Dispatcher.UIThread.Post(
            () => SearchBox.Focus(NavigationMethod.Unspecified),
            DispatcherPriority.Loaded);
    }

    private void CollapseSearchIfEmpty()
    {
        if (string.IsNullOrEmpty(SearchBox.Text))
        {
            SetSearchExpanded(false);
        }
    }

    private void SetSearchExpanded(bool expanded)
    {
        SearchBox.IsVisible = expanded;
        SearchIconButton.IsVisible = !expanded;
    }

    /// <summary>
    /// Closes the enclosing overflow popup when an overflow action button is clicked.
    /// </summary>
    private void OnOverflowTreeActionClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Visual visual &&
            visual.FindAncestorOfType<Popup>() is { } popup)
        {
            popup.IsOpen = false;
        }
    }

    // ---------------------------------------------------------------------
    // Context menus — flyouts (ContextFlyouts) for the tree, the category
    // rail and the bin.
    private void OnTreeContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return;
        }
        // A right-click on empty tree space has no node under it, so the view model's fallback
        // node supplies the menu target.
        LibraryNodeViewModel? node = NodeFrom(e.Source) ?? vm.NavigatorFallbackNode;
        if (node is null)
        {
            return;
        }

        // The event is marked handled only when a flyout actually opened, so requests that produce
        // no menu still bubble.
        if (ContextFlyouts.Show(NavTree, BuildContextMenu(vm, node, NavTree.SelectedItems?.OfType<LibraryNodeViewModel>().ToList() ?? [], NavTree)) is not null)
        {
            e.Handled = true;
        }
    }

    private void OnCategoryRailContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (Vm is not { } vm || VisualTreeSearch.FindAncestorDataContext<LibraryCategory>(e.Source) is not { } category)
        {
            return;
        }

        // The rail menu targets the category's group node with no multi-selection, and NavTree is
        // passed as the owning tree.
        if (ContextFlyouts.Show(CategoryRail, BuildContextMenu(vm, category.Group, [], NavTree)) is not null)
        {
            e.Handled = true;
        }
    }

    private void OnBinContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (Vm is not { } vm || NodeFrom(e.Source) is not { } node)
        {
            return;
        }

        if (ContextFlyouts.Show(BinList, BuildContextMenu(vm, node, BinList.SelectedItems?.OfType<LibraryNodeViewModel>().ToList() ?? [], BinList)) is not null)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Marks right-button presses on the navigator tree as handled so that a
    /// right-click does not reach the tree's selection logic.
    /// </summary>
    private void OnTreeRightClickPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Handling the press keeps right-click from changing the tree selection before the context
        // menu opens, so the menu acts on the existing selection.
        if (e.GetCurrentPoint(NavTree).Properties.IsRightButtonPressed)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Import seam: file picker → import → library registration into the given folder.
    /// </summary>
    private async Task ImportAssetIntoFolderAsync(LibraryViewModel vm, AssetFolderId folderId, AssetKind kind, int? addIndex)
    {
        // Neither the TopLevel nor the project root is checked here; this method hands both
        // straight to the import service.
        ImageAsset? asset = await AssetImportService.ImportFromFileAsync(
            TopLevel.GetTopLevel(this),
            vm.ProjectRoot,
            kind,
            NoProjectRootWarning,
            false,
            null,
            null,
            vm.StatusNotifications);
        if (asset is null)
        {
            return;
        }

        // An asset imported after Vm changed, or one the library refuses to register, would leave
        // a cached file nothing refers to, so both cases retire it.
        if (!ReferenceEquals(Vm, vm) || !vm.RegisterImportedAssetIntoFolder(asset, folderId, addIndex))
        {
            // Not registered: the cached copy is orphaned — retire it.
            new AssetIntakeStore().TryRetire(asset.Id, asset.LocalPath);
            return;
        }

        // The list is refreshed only after successful registration.
        vm.RefreshAssets();
    }
}
