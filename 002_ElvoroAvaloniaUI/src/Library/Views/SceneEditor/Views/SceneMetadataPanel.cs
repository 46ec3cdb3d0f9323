/*
 * Builds the scene editor's metadata panel, where markers, metrics and attached notes are shown as
 * rows that each get a right-click context flyout to remove or detach the item. The constructor
 * wires three routed handlers per row container: a tunnelling pointer handler that marks
 * right-button presses handled, and a context-request handler that finds the clicked row's view
 * model. Binding a view model subscribes to its available-keys and available-markers collections
 * so the add flyouts close once nothing is left to pick, and unbinding removes those same
 * delegates. Metric value edits are committed on Enter, on lost focus and when the value flyout
 * closes.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using System;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Flyouts;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views;

public partial class SceneMetadataPanel : BoundViewControl<SceneEditorViewModel>
{
    /// <summary>
    /// Kept as fields so unbinding can unsubscribe the exact delegate instances, since each lambda
    /// captures the bound view model.
    /// </summary>
    private NotifyCollectionChangedEventHandler? _metricKeysHandler;
    private NotifyCollectionChangedEventHandler? _markersHandler;

    public SceneMetadataPanel()
    {
        InitializeComponent();

        // Tunnel routing runs this before any child in the row sees the press; ContextRequested is
        // listened for separately on Direct and Bubble.
        MarkerRow.AddHandler(InputElement.PointerPressedEvent, OnRowRightClickPointerPressed, RoutingStrategies.Tunnel);
        MarkerRow.AddHandler(InputElement.ContextRequestedEvent, OnMarkerContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        MetricRow.AddHandler(InputElement.PointerPressedEvent, OnRowRightClickPointerPressed, RoutingStrategies.Tunnel);
        MetricRow.AddHandler(InputElement.ContextRequestedEvent, OnMetricContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        NoteRow.AddHandler(InputElement.PointerPressedEvent, OnRowRightClickPointerPressed, RoutingStrategies.Tunnel);
        NoteRow.AddHandler(InputElement.ContextRequestedEvent, OnNoteContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override void OnViewModelBound(SceneEditorViewModel vm)
    {
        // Once the last available metric key is used, the add-metric flyout is hidden rather than
        // left open showing an empty list.
        _metricKeysHandler = (_, _) =>
        {
            if (vm.AvailableMetricKeys.Count == 0)
                MetricFlyoutButton.Flyout?.Hide();
        };
        vm.AvailableMetricKeys.CollectionChanged += _metricKeysHandler;

        _markersHandler = (_, _) =>
        {
            if (vm.AvailableMarkers.Count == 0)
                MarkerFlyoutButton.Flyout?.Hide();
        };
        vm.AvailableMarkers.CollectionChanged += _markersHandler;
    }

    protected override void OnViewModelUnbound(SceneEditorViewModel vm)
    {
        // The null checks cover an unbind with no earlier bind; clearing the fields afterwards
        // lets a later bind start fresh without doubling handlers.
        if (_metricKeysHandler is not null)
            vm.AvailableMetricKeys.CollectionChanged -= _metricKeysHandler;
        _metricKeysHandler = null;

        if (_markersHandler is not null)
            vm.AvailableMarkers.CollectionChanged -= _markersHandler;
        _markersHandler = null;
    }

    private static void OnRowRightClickPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking a right-button press handled stops the row's children from acting on it.
        if (sender is Control control && e.GetCurrentPoint(control).Properties.IsRightButtonPressed)
            e.Handled = true;
    }

    private void OnMarkerContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        var row = Interactivity.VisualTreeSearch.FindAncestorDataContext<SceneMarkerRowVm>(e.Source);
        if (row is null)
            return;
        // The event is marked handled only when Show returns non-null, so if no flyout appears the
        // request keeps routing.
        if (ContextFlyouts.Show(MarkerRow,
            ContextFlyouts.Item("Remove marker", row.RemoveCommand)) is not null)
            e.Handled = true;
    }

    private void OnMetricContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        var row = Interactivity.VisualTreeSearch.FindAncestorDataContext<SceneMetricRowVm>(e.Source);
        if (row is null)
            return;
        if (ContextFlyouts.Show(MetricRow,
            ContextFlyouts.Item("Remove metric", row.RemoveCommand)) is not null)
            e.Handled = true;
    }

    private void OnNoteContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        var row = Interactivity.VisualTreeSearch.FindAncestorDataContext<AttachedNoteRowVm>(e.Source);
        if (row is null)
            return;
        if (ContextFlyouts.Show(NoteRow,
            ContextFlyouts.Item("Detach note", row.RemoveCommand)) is not null)
            e.Handled = true;
    }

    private void OnOpenAttachedNote(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not AttachedNoteRowVm row)
            return;

        // Closes the flyout of the nearest Button ancestor before navigating, so it does not stay
        // open over the opened note.
        control.FindLogicalAncestorOfType<Button>()?.Flyout?.Hide();
        Interactivity.EditorNavigation.RaiseNote(this, row.NoteId!.Value);
    }

    private void OnMetricValueBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter
            && sender is TextBox { DataContext: SceneMetricRowVm row })
        {
            // Enter commits without moving focus, so the later lost-focus or flyout-close handler
            // may call CommitText again for the same edit.
            row.CommitText();
            e.Handled = true;
        }
    }

    private void OnMetricValueBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: SceneMetricRowVm row })
            row.CommitText();
    }

    private void OnMetricValueFlyoutClosed(object? sender, EventArgs e)
    {
        // The flyout's Target is the control it was opened from, and its DataContext supplies the
        // metric row to commit.
        if (sender is FlyoutBase { Target: Control control }
            && control.DataContext is SceneMetricRowVm row)
            row.CommitText();
    }
}
