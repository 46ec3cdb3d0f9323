using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Linq;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.Views.Editors;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Library.Views;

/// <summary>
/// Root control for the Library workspace section. Two-column master/detail:
/// left = catalog navigation tree, right = editor surface for the selected
/// node. This control owns the dispatch from selected-node kind to the matching
/// per-type editor view via a <see cref="ContentControl"/> + DataTemplate set.
/// </summary>
public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    protected override void OnSectionLoaded(LibraryViewModel vm)
    {
        // The tree is rebuilt before the base load hook runs, so base logic sees current nodes.
        vm.RefreshTree();
        base.OnSectionLoaded(vm);
    }

    private void OnClearSearchClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm)
        {
            vm.SearchText = string.Empty;
        }
    }

    private void OnTreeGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (ViewModel is { } vm)
        {
            vm.RevalidateForWorkspaceAvailability();
        }
    }

    /// <summary>
    /// Losing focus cancels rather than commits a pending inline rename, so clicking away discards
    /// the typed name.
    /// </summary>
    private void OnTreeLostFocus(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm && vm.IsInlineRenaming)
        {
            vm.CancelInlineRename();
        }
    }

    private void OnTreeKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        // While an inline rename is active the tree ignores keys, so F2, Delete, arrows and Ctrl+D
        // never act on the node being renamed.
        if (vm.IsInlineRenaming) return; // text box handles its own keys

        if (e.Key == Key.F2 && vm.RenameCommand.CanExecute(null))
        {
            vm.RenameCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && vm.DeleteCommand.CanExecute(null))
        {
            // The delete runs fire-and-forget; the key is marked handled before the async command
            // completes.
            _ = vm.DeleteCommand.ExecuteAsync(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Left && vm.SelectedNode is { IsExpanded: true } selected)
        {
            selected.SetExpanded(false);
            e.Handled = true;
        }
        else if (e.Key == Key.Right && vm.SelectedNode is { IsExpanded: false } selectedRight)
        {
            selectedRight.SetExpanded(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && vm.SelectedNode is not null)
        {
            // Open the node in its editor (already happens via auto-sync to
            // EditorArea; this just focuses the editor surface).
            vm.SelectedNode = vm.SelectedNode;
            e.Handled = true;
        }
        else if ((e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                 && e.Key == Key.D)
        {
            vm.DuplicateCommand.Execute(vm.SelectedNode);
            e.Handled = true;
        }
    }
}
