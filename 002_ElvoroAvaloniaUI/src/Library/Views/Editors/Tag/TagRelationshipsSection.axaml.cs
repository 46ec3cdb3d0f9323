/*
 * Wires context menus and score commits for the rows of a tag relationship list. A tunnelling
 * right-button press is marked handled before the list sees it. A context request is traced back
 * to the row view model under the pointer, and a flyout offering that row's delete command opens.
 * Closing a flyout, pressing Enter in a score box, or leaving a score box calls CommitScore on the
 * row view model in the sender's DataContext.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Shared.Flyouts;

namespace Elvoro.AvaloniaUI.Library.Views.Editors.Tag;

public partial class TagRelationshipsSection : UserControl
{
    public TagRelationshipsSection()
    {
        InitializeComponent();
        // Tunnel routing lets this handler run before handlers deeper in the list, such as the
        // rows.
        RelationshipRowsList.AddHandler(PointerPressedEvent, OnRowRightClickPointerPressed, RoutingStrategies.Tunnel);
        RelationshipRowsList.AddHandler(ContextRequestedEvent, OnRelationshipContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private static void OnRowRightClickPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only right-button presses are handled, so left clicks still reach the list.
        if (sender is Control c && e.GetCurrentPoint(c).Properties.IsRightButtonPressed)
            e.Handled = true;
    }

    private void OnRelationshipContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Source may be an element nested inside a row, so ancestors are searched; a request over
        // empty list space finds no row and stays unhandled.
        var row = VisualTreeSearch.FindAncestorDataContext<TagRelationshipEditorRowVm>(e.Source);
        if (row is null) return;

        var path = ContextFlyouts.Show(RelationshipRowsList,
            ContextFlyouts.Item("Delete relationship", row.RemoveCommand));
        // The request is marked handled only when a flyout was actually shown.
        if (path is not null)
            e.Handled = true;
    }

    private static void OnRelationshipFlyoutClosed(object? sender, EventArgs eventArgs)
    {
        if (sender is FlyoutBase { Target: { DataContext: TagRelationshipEditorRowVm row } })
            row.CommitScore();
    }

    private static void OnRelationshipScoreKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != Key.Enter || sender is not TextBox { DataContext: TagRelationshipEditorRowVm row })
            return;

        row.CommitScore();
        // Marking Enter handled keeps it from travelling further up the tree.
        eventArgs.Handled = true;
    }

    private static void OnRelationshipScoreLostFocus(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is TextBox { DataContext: TagRelationshipEditorRowVm row })
            row.CommitScore();
    }
}
