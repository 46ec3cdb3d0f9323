/*
 * Hosts the analytics section and opens at most one timeline-creation window, bound to the view
 * model's path timeline chooser. The window field tracks whether that window is open, so a
 * repeated request brings the existing window forward instead. Closing the window clears the field
 * and refreshes the results timeline choices. Editor navigation requests are routed to tag peek or
 * scene editing.
 */
using System;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

namespace Elvoro.AvaloniaUI.Analytics.Views;

public partial class AnalyticsView : SectionRootControl<AnalyticsViewModel>
{
    /// <summary>
    /// Non-null only while a creation window is open; reset to null in the Closed handler.
    /// </summary>
    TimelineCreateWindow? _resultsTimelineCreateWindow;

    public AnalyticsView() : base(opaqueRoot: true)
    {
        InitializeComponent();
        // Direct plus Bubble lets the view handle navigation raised on itself or by any
        // descendant.
        AddHandler(
            EditorNavigation.NavigationRequestedEvent,
            OnEditorNavigationRequested,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private void CreateResultsTimeline(object? sender, EventArgs eventArgs)
    {
        if (_resultsTimelineCreateWindow is not null)
        {
            _resultsTimelineCreateWindow.Activate();
            return;
        }

        var vm = Vm;
        if (vm is null)
        {
            return;
        }

        vm.ReconcilePathTimelinePickers();

        var window = new TimelineCreateWindow
        {
            DataContext = vm.PathTimelineChooser
        };
        _resultsTimelineCreateWindow = window;
        window.Closed += OnResultsTimelineCreateClosed;

        // The window is owned by the hosting window when one exists, otherwise it is shown
        // standalone.
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is Avalonia.Controls.Window owner)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
    }

    private void OpenPathTimelinePicker(object? sender, EventArgs eventArgs)
    {
        Vm?.ReconcilePathTimelinePickers();
    }

    private void OnResultsTimelineCreateClosed(object? sender, EventArgs eventArgs)
    {
        if (sender is TimelineCreateWindow window)
        {
            // Detaching stops this view's handler from keeping a reference through the closed
            // window.
            window.Closed -= OnResultsTimelineCreateClosed;
        }

        _resultsTimelineCreateWindow = null;
        Vm?.RefreshResultsTimelineChoices();
    }

    private void OnEditorNavigationRequested(object? sender, EditorNavigationRequestedEventArgs e)
    {
        var vm = Vm;
        if (vm is null)
        {
            return;
        }

        // A tag id wins over a scene id; with neither set, the event stays unhandled and keeps
        // bubbling.
        if (e.TagId is { } tagId)
        {
            vm.Peek.OpenTagPeekForTag(new Core.Ids.TagId(tagId));
            e.Handled = true;
        }
        else if (e.SceneId is { } sceneId)
        {
            vm.EditSession.Open(new Core.Ids.SceneId(sceneId));
            e.Handled = true;
        }
    }
}
