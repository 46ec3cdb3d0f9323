using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Books.Views;

/// <summary>Story: the project's open books (workspace shells), reorderable.</summary>
public partial class BooksControl : SectionRootControl<MainWindowViewModel>
{
    private Grid? _renamingRow;
    private TextBox? _renamingBox;
    private Guid? _rightPressedBook;

    public BooksControl() : base(false)
    {
        InitializeComponent();
        // A press on another book switches to it, and the switch builds the rows anew under the
        // pointer: a double-click's second press and a right-click's release then reach a new row,
        // so no row raises DoubleTapped or ContextRequested. The row under the pointer takes them here;
        // a quick right-click's release comes before the new rows take the pointer, so its menu
        // request goes to the right-pressed book's new row.
        AddHandler(PointerPressedEvent, OnBookListPointerPressed, RoutingStrategies.Tunnel);
        AddHandler(ContextRequestedEvent, OnBookListContextRequested);
    }

    private void OnBookListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _rightPressedBook = e.GetCurrentPoint(this).Properties.IsRightButtonPressed
            ? (BookRowAt(e.GetPosition(this))?.DataContext as MainWindowViewModel.SeriesWorkspaceChoice)?.Id
            : null;
        if (e.ClickCount == 2 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && BookRowAt(e.GetPosition(this)) is { DataContext: MainWindowViewModel.SeriesWorkspaceChoice choice } row
            && row != _renamingRow)
        {
            BeginRename(row, choice);
            e.Handled = true;
        }
    }

    private void OnBookListContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (!e.Handled && e.TryGetPosition(this, out var point)
            && (BookRowAt(point) ?? this.GetVisualDescendants().OfType<Grid>().FirstOrDefault(grid => grid.Classes.Contains("nav-row")
                && grid.DataContext is MainWindowViewModel.SeriesWorkspaceChoice choice && choice.Id == _rightPressedBook)) is { } row)
            OnBookRowContextRequested(row, e);
    }

    private Grid? BookRowAt(Point point) =>
        (this.InputHitTest(point) as Visual)?.GetSelfAndVisualAncestors().OfType<Grid>()
            .FirstOrDefault(grid => grid.Classes.Contains("nav-row"));

    private void OnBookRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Grid row && row.DataContext is MainWindowViewModel.SeriesWorkspaceChoice choice)
        {
            BeginRename(row, choice);
            e.Handled = true;
        }
    }

    private void OnBookRowContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Grid row
            || row.DataContext is not MainWindowViewModel.SeriesWorkspaceChoice choice
            || Vm is not { } vm)
            return;

        // The right-clicked row is selected first, so "Delete book" acts on that row and not on
        // whichever book was selected before.
        vm.SelectedSeriesWorkspace = choice;
        var items = new List<Control>
        {
            ContextFlyouts.Item("Rename", () => BeginRename(row, choice)),
            ContextFlyouts.Item("Delete book", vm.DeleteSeriesWorkspaceCommand),
        };
        // The event is marked handled only when a menu is actually shown.
        if (ContextFlyouts.Show(row, items) is not null)
            e.Handled = true;
    }

    /// <summary>Swaps a book row's title for an in-place editor; Enter or losing focus commits.</summary>
    private void BeginRename(Grid row, MainWindowViewModel.SeriesWorkspaceChoice choice)
    {
        if (Vm is not { } vm)
            return;
        // Closes any rename already open on another row, so only one editor is shown at a time and
        // the saved row and box always belong together.
        EndRename();
        // The rename command works on the selected book, so the row being edited must become the
        // selection before the commit.
        vm.SelectedSeriesWorkspace = choice;
        var title = row.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(item => item.Classes.Contains("book-title"));
        var box = row.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
        if (title is null || box is null)
            return;
        _renamingRow = row;
        _renamingBox = box;
        title.IsVisible = false;
        box.Text = choice.Name;
        box.IsVisible = true;
        box.Focus();
        box.SelectAll();
    }

    private void OnBookRenameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitRename();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            EndRename();
            e.Handled = true;
        }
    }

    private void OnBookRenameLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CommitRename();

    private void CommitRename()
    {
        // Reads the row and box saved by BeginRename; does nothing once EndRename has cleared
        // them, so a LostFocus after Enter or Escape never renames twice.
        if (_renamingRow?.DataContext is MainWindowViewModel.SeriesWorkspaceChoice choice
            && Vm is { } vm
            && _renamingBox is { } box)
        {
            var name = box.Text?.Trim();
            // An empty or whitespace-only name is dropped: the editor closes and the old title
            // stays.
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The trimmed name reaches the command through the view model, which is why the
                // command is run with a null parameter.
                vm.WorkspaceRenameText = name;
                if (vm.RenameSeriesWorkspaceCommand.CanExecute(null))
                    vm.RenameSeriesWorkspaceCommand.Execute(null);
            }
            EndRename();
        }
    }

    private void EndRename()
    {
        var (row, box) = (_renamingRow, _renamingBox);
        // Cleared before the box is hidden: hiding the focused box raises LostFocus, and
        // CommitRename must then find nothing to commit.
        _renamingRow = null;
        _renamingBox = null;
        if (row is not null)
        {
            var title = row.GetVisualDescendants().OfType<TextBlock>()
                .FirstOrDefault(item => item.Classes.Contains("book-title"));
            if (title is not null)
                title.IsVisible = true;
        }
        if (box is not null)
            box.IsVisible = false;
    }
}
