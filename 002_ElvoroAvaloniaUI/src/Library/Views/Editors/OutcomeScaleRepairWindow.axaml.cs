/*
 * Dialog window code-behind where Apply closes the window and returns the plan its view model
 * builds, and Cancel closes it and returns null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

internal sealed partial class OutcomeScaleRepairWindow : Window
{
    public OutcomeScaleRepairWindow()
    {
        InitializeComponent();
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        // If the data context is some other type, or no plan can be built, the window stays open.
        if (DataContext is OutcomeScaleRepairDialogViewModel vm && vm.TryBuildPlan(out var plan))
            Close(plan);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
