/*
 * Click handler that copies the reader instructions text to the clipboard of the window hosting
 * this control.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// Author setup tab: send-to-readers pickers, bound to
/// <see cref="ReaderPackageSetupViewModel"/>.
/// </summary>
public partial class SendToReadersView : UserControl
{
    private void OnCopyReaderInstructionsClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the control has no TopLevel ancestor or that TopLevel has no
        // clipboard.
        if (this.FindAncestorOfType<TopLevel>()?.Clipboard is not { } clipboard)
            return;

        // The copy task is discarded, so the handler returns without waiting for the copy to
        // finish.
        _ = clipboard.SetTextAsync(ReaderPackagingDefaults.BuildReaderInstructions());
    }
}
