/*
 * Dialog code-behind: Apply asks the DataContext view model for a repair plan and closes with it
 * as the result, while Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

internal partial class OutcomeArityRepairWindow : Window
{
    public OutcomeArityRepairWindow()
    {
        InitializeComponent();
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        // The window stays open when the DataContext is another type or no plan can be built.
        if (DataContext is not OutcomeArityRepairDialogViewModel viewModel
            || !viewModel.TryBuildPlan(out OutcomeArityRepairPlan? plan))
        {
            return;
        }
        Close(plan);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
