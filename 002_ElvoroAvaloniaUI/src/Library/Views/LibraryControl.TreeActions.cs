/*
 * Handles user actions on the library navigator tree. It opens scenes, background notes and tags
 * in their own windows, offers the category create choices, and runs inline renaming and deletion.
 * Key presses and double-taps on the tree lead into rename or delete. A delete records a surviving
 * node first, runs the view model's delete command, then posts a focus restore for after layout.
 * Renaming has two phases: BeginRename fills the editing name, raises the node's editing flag and
 * posts focus to the rename box. Commit or cancel events then clear the flag, and only a commit
 * sends the new name to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AvaloniaUI;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Input;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Interactivity;
using Microsoft.Extensions.Logging;

namespace Elvoro.AvaloniaUI.Library.Views;

public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    private static readonly ILogger<LibraryControl> Log = AppLogging.CreateLoggerSafe<LibraryControl>();

    private void OpenSceneInWindow(LibraryViewModel vm, SceneNodeViewModel node)
    {
        // The out result is ignored; whether the editor existed or was just created, its draft
        // goes to the writer service.
        var editor = vm.GetOrCreateSceneEditor(node.Scene, out _);
        vm.WriterService.OpenWriter(editor.Draft, this, false);
    }

    private void OpenBackgroundNoteInWindow(LibraryViewModel vm, BackgroundNoteNodeViewModel node)
    {
        var editor = vm.GetOrCreateBackgroundNoteEditor(node.Note, out _);
        vm.WriterService.OpenWriter(editor.Draft, this, false);
    }

    private void OpenTagInWindow(LibraryViewModel vm, TagNodeViewModel node)
    {
        // Does nothing unless the control sits in a Window whose DataContext is the shell view
        // model, since the peek window factory comes from there.
        if (TopLevel.GetTopLevel(this) is not Window w ||
            w.DataContext is not MainWindowViewModel shell)
            return;

        shell.Peek.WindowFactory.CreateTagPeekWindow(node.Tag.Id, vm, shell.Peek, w);
    }

    private void OnCategoryCreateClicked(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm)
            return;
        if (sender is not Control anchor)
            return;

        var choices = vm.CategoryCreateChoices;
        if (choices.Count == 0)
            return;

        // With one choice no menu appears; its command runs directly, and only if CanExecute
        // allows it.
        if (choices.Count == 1)
        {
            var only = choices[0];
            if (only.Command.CanExecute(only.Parameter))
                only.Command.Execute(only.Parameter);
            return;
        }

        // With two or more choices, each becomes a MenuItem bound to its own command and
        // parameter, shown in a flyout anchored on the clicked control.
        var items = choices
            .Select(choice => (Control)new MenuItem
            {
                Header = choice.Label,
                Command = choice.Command,
                CommandParameter = choice.Parameter
            })
            .ToList();

        ContextFlyouts.Show(anchor, items);
    }

    private async Task DeleteAndRestoreFocus(
        LibraryViewModel vm,
        IReadOnlyList<LibraryNodeViewModel> targets,
        Control owner)
    {
        if (targets.Count == 0)
            return;

        // The survivor is resolved before deleting, while the targets are still in the tree; a
        // null result leaves focus to fall back to the owner.
        var survivorId = vm.ResolveFocusSurvivor(targets)?.Id;

        // One target goes through the single-node command, and several go through the batch
        // command.
        if (targets.Count == 1)
            await vm.DeleteNodeCommand.ExecuteAsync(targets[0]);
        else
            await vm.DeleteNodesCommand.ExecuteAsync(targets);

        RestoreRowFocus(owner, survivorId);
    }

    private static void RestoreRowFocus(Control owner, Guid? survivorId)
    {
        // Posted at Loaded priority so the search runs after the tree has rebuilt rows for the
        // remaining items.
        Dispatcher.UIThread.Post(() =>
        {
            if (survivorId is { } id)
            {
                // Matches the first tree or list row whose node id equals the survivor; if there
                // is none, or Focus returns false, the owner takes focus instead.
                var row = owner.GetVisualDescendants()
                    .OfType<Control>()
                    .FirstOrDefault(candidate =>
                        candidate is TreeViewItem or ListBoxItem &&
                        candidate.DataContext is LibraryNodeViewModel model &&
                        model.Id == id);

                if (row is not null && row.Focus())
                    return;
            }

            owner.Focus();
        }, DispatcherPriority.Loaded);
    }

    private void OnTreeDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Ignored during multi-selection, so a double-tap does not start renaming one row out of
        // several selected.
        if (NavTree.SelectedItems is { Count: > 1 })
            return;

        if (NodeFrom(e.Source) is { } node)
            BeginRename(node);
    }

    private void OnTreeKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a text box pass through, so N, F2 and Delete still edit the text.
        if (e.Source is TextBox)
            return;

        if (e.Key == Key.N && PlatformModifiers.IsPrimaryOnly(e.KeyModifiers) &&
            Vm is { } createVm)
        {
            // Marked handled only when the view model reports that a leaf was created, so
            // otherwise the key keeps bubbling.
            e.Handled = createVm.TryCreateSelectedLeaf();
            return;
        }

        if (e.Key == Key.F2 &&
            NavTree.SelectedItem is LibraryNodeViewModel node)
        {
            BeginRename(node);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete &&
            Vm is { } vm)
        {
            DeleteSelection(vm);
            // Marked handled even when nothing was deletable.
            e.Handled = true;
        }
    }

    private void DeleteSelection(LibraryViewModel vm)
    {
        var selected = NavTree.SelectedItems?.OfType<LibraryNodeViewModel>().ToList()
            ?? [];

        // A multi-selection is deleted only if every node can be deleted; one protected node
        // blocks the whole batch. The task is not awaited.
        if (selected.Count > 1)
        {
            if (selected.All(LibraryViewModel.CanDelete))
                _ = DeleteAndRestoreFocus(vm, selected, NavTree);
            return;
        }

        if (NavTree.SelectedItem is LibraryNodeViewModel single &&
            LibraryViewModel.CanDelete(single))
            _ = DeleteAndRestoreFocus(vm, [single], NavTree);
    }

    private void OnRenameCommitted(object? sender, InlineRenameEventArgs e)
    {
        // A node no longer in editing mode is skipped, so a second commit for the same edit does
        // not rename again.
        if (e.Item is not LibraryNodeViewModel node || !node.IsEditing)
            return;

        node.IsEditing = false;
        Vm?.RenameNode(node.Id, node.EditingName);
        e.Handled = true;
    }

    private void OnRenameCanceled(object? sender, InlineRenameEventArgs e)
    {
        if (e.Item is not LibraryNodeViewModel node)
            return;

        node.IsEditing = false;
        e.Handled = true;
    }

    private void BeginRename(LibraryNodeViewModel node)
    {
        if (node.IsReadOnlyInspection)
            return;

        // Only these node types can be renamed; a scene folder qualifies only when it is not the
        // scene root.
        var isRenamable = node is TagNodeViewModel or
            TagFolderNodeViewModel or
            TagTypeNodeViewModel or
            TraitKeyNodeViewModel or
            TraitKeyFolderNodeViewModel or
            SceneFolderNodeViewModel { IsSceneRoot: false } or
            BackgroundNoteNodeViewModel or
            BackgroundNoteFolderNodeViewModel or
            MetricKeyNodeViewModel or
            MarkerNodeViewModel or
            OutcomeNodeViewModel or
            SceneNodeViewModel or
            AssetNodeViewModel or
            AssetFolderNodeViewModel or
            LibraryDefinitionFolderNodeViewModel;

        if (!isRenamable)
            return;

        // The current name is copied into the editing buffer before the flag is raised, so the box
        // opens showing it.
        node.EditingName = node.Name;
        node.IsEditing = true;
        // Focus is posted at Loaded priority so the rename box exists once the row switches to
        // editing mode.
        Dispatcher.UIThread.Post(
            () => FocusRenameBox(node),
            DispatcherPriority.Loaded);
    }

    private void FocusRenameBox(LibraryNodeViewModel node)
    {
        VisualTreeSearch.FocusNamedBox(this, "RenameBox", node);
    }

    private Guid ResolveNavigatorFallbackTargetId() =>
        Vm?.NavigatorFallbackTargetId ?? Guid.Empty;

    private void OnSearchExpand(object? sender, RoutedEventArgs e) =>
        ExpandSearch();

    /// <summary>
    /// Losing focus collapses the search only when it is empty.
    /// </summary>
    private void OnSearchLostFocus(object? sender, FocusChangedEventArgs e) =>
        CollapseSearchIfEmpty();

    private void FocusSearchBox() =>
        SearchBox.Focus();
}
