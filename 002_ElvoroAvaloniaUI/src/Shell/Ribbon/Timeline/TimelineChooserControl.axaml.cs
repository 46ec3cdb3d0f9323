using System;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

/// <summary>
/// The timeline combo itself — a saved-timeline picker (single mode) whose footer opens
/// <see cref="TimelineCreateWindow"/>, plus a right-click Delete on a saved row.
/// </summary>
public partial class TimelineChooserControl : UserControl
{
    private TimelineCreateWindow? _openWindow;

    public TimelineChooserControl()
    {
        InitializeComponent();

        // Re-derive rows from the project's saved timelines each time the list opens, so
        // a just-saved or just-deleted timeline shows up without a re-project.
        Picker.PickerOpened  += OnPickerOpened;
        Picker.CompletionRequested += OnCreateRequested;
        Picker.EntityContextRequested += OnRowContextRequested;
    }

    /// <summary>
    /// Null until a view model is set; every handler treats null as nothing to do.
    /// </summary>
    private TimelineChooserVm? Chooser => DataContext as TimelineChooserVm;

    private void OnPickerOpened(object? sender, EventArgs eventArgs) => Chooser?.ReconcileFromProject();

    private void OnCreateRequested(object? sender, EventArgs eventArgs)
    {
        TimelineChooserVm? chooser = Chooser;
        if (chooser is null) return;

        // One create window at a time.
        if (_openWindow is not null)
        {
            _openWindow.Activate();
            return;
        }

        // The window shares this chooser's view model, so a timeline it creates reaches the same
        // list.
        TimelineCreateWindow window = new() { DataContext = chooser };
        _openWindow = window;
        window.Closed += OnWindowClosed;

        // Owned by the host window when there is one.
        if (TopLevel.GetTopLevel(this) is Window owner) window.Show(owner);
        else window.Show();
    }

    private void OnRowContextRequested(object? sender, PickerEntityContextEventArgs eventArgs)
    {
        // Only rows that allow deletion get a menu; other rows leave the event unhandled.
        if (eventArgs.Entity is not TimelineOptionVm { CanDelete: true } option) return;
        if (ContextFlyouts.Show(this, ContextFlyouts.Item("Delete saved timeline", option.DeleteCommand)) is not null)
            eventArgs.Handled = true;
    }

    private void OnWindowClosed(object? sender, EventArgs eventArgs)
    {
        // Unhook before dropping the reference so the closed window's event no longer points back
        // at this control.
        if (sender is TimelineCreateWindow window) window.Closed -= OnWindowClosed;
        // Clearing the field lets the next footer click build a fresh window rather than
        // activating a closed one.
        _openWindow = null;
    }
}
