/*
 * Saves a feedback row's note and disposition, either when the note box loses focus or when a
 * status button in the flyout is pressed, which saves the note first.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Interactivity;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class DispositionChipView : UserControl
{
    /// <summary>
    /// Set only during a status press so the lost-focus handler skips a second note save.
    /// </summary>
    private bool _isCommittingStatusGesture;

    public DispositionChipView()
    {
        InitializeComponent();
        // Tunnel routing runs this before the pressed button's own handlers, so marking the press
        // handled keeps it from them.
        PartFlyoutContent.AddHandler(InputElement.PointerPressedEvent, OnStatusPointerPressed, RoutingStrategies.Tunnel);
    }

    private void OnNoteLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_isCommittingStatusGesture)
        {
            return;
        }

        if (sender is not TextBox textBox)
        {
            return;
        }

        if (DataContext is not IBetaFeedbackDispositionRow row)
        {
            return;
        }

        row.SetDispositionNoteCommand?.Execute(textBox.Text ?? string.Empty);
    }

    private void OnStatusPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        // Presses outside a button carrying a disposition parameter fall through unchanged.
        if (VisualTreeSearch.FindAncestor<Button>(eventArgs.Source) is not { CommandParameter: BetaFeedbackDisposition statusChoice })
        {
            return;
        }

        if (DataContext is not IBetaFeedbackDispositionRow row)
        {
            return;
        }

        eventArgs.Handled = true;
        _isCommittingStatusGesture = true;
        try
        {
            // The typed note is committed before the disposition changes.
            row.SetDispositionNoteCommand?.Execute(PartNoteTextBox.Text ?? string.Empty);
            row.SetDispositionCommand.Execute(statusChoice);
        }
        finally
        {
            _isCommittingStatusGesture = false;
        }
    }
}
