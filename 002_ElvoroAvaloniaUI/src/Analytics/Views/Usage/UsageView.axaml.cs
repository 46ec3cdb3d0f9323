/*
 * Keeps the month picker flyout and the view model's IsMonthPickerOpen flag in step both ways:
 * flyout open and close events set the flag, and the view model setting it false hides the flyout.
 */
using Avalonia.Controls;
using System.ComponentModel;
using Avalonia.Input;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

namespace Elvoro.AvaloniaUI.Analytics.Views.Usage;

public partial class UsageView : UserControl
{
    private UsagePaneViewModel? _vm;

    public UsageView()
    {
        InitializeComponent();

        MonthFlyout.Opened += (_, _) => { if (_vm != null) _vm.IsMonthPickerOpen = true; };
        MonthFlyout.Closed += (_, _) => { if (_vm != null) _vm.IsMonthPickerOpen = false; };

        DataContextChanged += (_, _) =>
        {
            // Detach from the previous view model so it stops driving this view.
            if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as UsagePaneViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
        };

        // Covers a DataContext already set before the handler above was attached.
        _vm = DataContext as UsagePaneViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private Flyout MonthFlyout => (Flyout)MonthTitleButton.Flyout!;

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to false acts here; opening comes from the flyout itself.
        if (e.PropertyName == nameof(UsagePaneViewModel.IsMonthPickerOpen)
            && _vm is { IsMonthPickerOpen: false }
            && MonthFlyout.IsOpen)
        {
            MonthFlyout.Hide();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (e.Key != Key.Escape || _vm is null)
            return;

        // One Escape press closes the flyout first; only with it closed does Escape clear the
        // selected day.
        if (MonthFlyout.IsOpen)
        {
            MonthFlyout.Hide();
            e.Handled = true;
        }
        else if (_vm.HasSelectedDay)
        {
            _vm.ClearDaySelectionCommand.Execute(null);
            e.Handled = true;
        }
    }
}
