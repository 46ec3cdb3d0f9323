/*
 * Lets the current compare chooser close the overlay button's flyout. On each DataContext change
 * it moves its PropertyChanged handler to the new context. Whenever that context reports a new
 * CompareTimelineChooser, it moves the CloseRequested handler to the new chooser.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

namespace Elvoro.AvaloniaUI.Analytics.Views.Shared;

/// <summary>
/// The page header's toggle for branching-compare mode and the picker for which
/// path the page is listed against.
/// </summary>
public partial class OverlayComparePicker : UserControl
{
    private System.ComponentModel.INotifyPropertyChanged? _wiredPane;
    private TimelineChooserVm? _wiredChooser;

    public OverlayComparePicker()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unsubscribing the old context first stops a replaced pane from re-wiring this control.
        if (_wiredPane != null)
            _wiredPane.PropertyChanged -= OnPanePropertyChanged;

        _wiredPane = DataContext as System.ComponentModel.INotifyPropertyChanged;
        if (_wiredPane != null)
            _wiredPane.PropertyChanged += OnPanePropertyChanged;

        WireChooser();
    }

    private void OnPanePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "CompareTimelineChooser")
            WireChooser();
    }

    private void WireChooser()
    {
        // Detaching before reassigning keeps an old chooser from closing the flyout; a null result
        // leaves nothing wired.
        if (_wiredChooser != null)
            _wiredChooser.CloseRequested -= CloseFlyout;

        _wiredChooser = (DataContext as IOverlayComparePane)?.CompareTimelineChooser;

        if (_wiredChooser != null)
            _wiredChooser.CloseRequested += CloseFlyout;
    }

    /// <summary>
    /// Does nothing when the button has no flyout.
    /// </summary>
    private void CloseFlyout() => OverlayBtn.Flyout?.Hide();
}
