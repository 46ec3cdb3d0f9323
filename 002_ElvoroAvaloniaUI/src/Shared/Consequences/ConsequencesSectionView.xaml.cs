/*
 * Turns pointer input on a list of consequence rows into actions. A tap outside any button runs
 * the row's edit command, and right-button presses are marked handled during tunneling. A context
 * request opens a flyout that deletes the clicked row or the selection, through the section view
 * model in DataContext.
 */
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Flyouts;

namespace Elvoro.AvaloniaUI.Shared.Consequences;

public partial class ConsequencesSectionView : UserControl
{
    public ConsequencesSectionView()
    {
        InitializeComponent();
        // Tunnel routing sees the press before the list items do, so marking it handled keeps a
        // right click from changing the selection that the context handler reads.
        EntriesList.AddHandler(PointerPressedEvent, OnListRightClickPointerPressed, RoutingStrategies.Tunnel);
        EntriesList.AddHandler(ContextRequestedEvent, OnOutcomeContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private static void OnOutcomeRowTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control { DataContext: ConsequenceRowVm row })
        {
            return;
        }

        // Taps inside a button are left to the button.
        if (VisualTreeSearch.FindAncestor<Button>(e.Source) is not null)
        {
            return;
        }

        if (row.EditCommand.CanExecute(null))
        {
            row.EditCommand.Execute(null);
        }

        e.Handled = true;
    }

    private void OnListRightClickPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(EntriesList).Properties.IsRightButtonPressed)
        {
            e.Handled = true;
        }
    }

    private void OnOutcomeContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        var row = VisualTreeSearch.FindAncestorDataContext<ConsequenceRowVm>(e.Source);
        if (row is null)
        {
            return;
        }

        if (DataContext is not ConsequencesSectionVm section)
        {
            return;
        }

        var selectedRows = EntriesList.SelectedItems?.OfType<ConsequenceRowVm>().ToList() ?? [];
        // With three rows selected, right-clicking one of them targets all three, while
        // right-clicking an unselected row targets only that row.
        var targets = selectedRows.Count > 1 && selectedRows.Contains(row)
            ? selectedRows
            : [row];
        var ids = targets.Select(target => target.Id).ToList();
        var header = ids.Count == 1 ? "Delete outcome" : $"Delete {ids.Count} outcomes";
        var flyout = ContextFlyouts.Show(EntriesList,
            ContextFlyouts.Item(header, () => section.RemoveEntries(ids)));
        // The request is marked handled only when a flyout actually opened.
        if (flyout is not null)
        {
            e.Handled = true;
        }
    }
}
