using Avalonia.Controls;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.Analytics.Views.Draft;

/// <summary>
/// The per-scene-word-count pane: a tab strip (Line / Bar) over two chart panes,
/// <c>DraftLineChartPane</c> (the connected-line version) and <c>DraftBarChartPane</c>
/// (the columns version); the active tab is the view model's chart style. Both share
/// the <c>DraftOverviewPaneViewModel</c> model and one frame. Fit and
/// horizontal-stretch requests from the frame go to the visible pane, and a
/// chart-style change refits the newly visible pane.
/// </summary>
public partial class DraftChartPane : UserControl
{
    private DraftOverviewPaneViewModel? _vm;

    public DraftChartPane()
    {
        InitializeComponent();
        // Fit and reset from the shared frame must reach whichever pane is visible, so they route
        // through these methods rather than binding to one pane.
        Frame.ViewCommands = new CanvasViewCommands { Fit = FitActivePane, Reset = ResetCamera };
        Frame.FitXStretchRequested = FitActivePaneHorizontalStretch;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unhook the previous view model first so a replaced DataContext no longer triggers refits
        // on this pane.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = DataContext as DraftOverviewPaneViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a chart-style change refits; other view-model changes leave the camera where the
        // user put it.
        if (e.PropertyName != nameof(DraftOverviewPaneViewModel.ChartStyle)) return;
        // Refit after the style switch lands (ChartStyle/IsVisible flip first).
        Dispatcher.UIThread.Post(FitActivePane);
    }

    private void FitActivePane()
    {
        // With no view model the style is unknown, so fit does nothing.
        if (DataContext is not DraftOverviewPaneViewModel d) return;
        if (d.ChartStyle == ChartStyle.Bar) BarPane.FitToContent();
        else LinePane.FitToContent();
    }

    private void FitActivePaneHorizontalStretch()
    {
        if (DataContext is not DraftOverviewPaneViewModel d) return;
        // The stretch is computed against the frame's viewport, so the visible pane receives the
        // frame itself.
        if (d.ChartStyle == ChartStyle.Bar) BarPane.FitHorizontalStretchToViewport(Frame);
        else LinePane.FitHorizontalStretchToViewport(Frame);
    }

    private void ResetCamera()
    {
        if (DataContext is DraftOverviewPaneViewModel d) d.Camera.ResetViewCommand.Execute(null);
    }
}
