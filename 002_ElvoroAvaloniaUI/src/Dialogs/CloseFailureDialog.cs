/*
 * Shows the close-failure window modally over its owner and returns the user's decision.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Shows the AvaloniaUI close-failure decision window.
/// </summary>
public sealed class CloseFailureDialog : ICloseFailureDialog
{
    public async Task<CloseFailureDecision> ShowAsync(
        TopLevel owner,
        CancellationToken cancellationToken = default)
    {
        // Non-window owners or already-cancelled tokens return Cancel without showing anything.
        if (owner is not Window ownerWindow || cancellationToken.IsCancellationRequested)
        {
            return CloseFailureDecision.Cancel;
        }

        // Token callbacks can run off the UI thread, so Cancel is posted there; the registration
        // is disposed once the dialog returns.
        CloseFailureDialogWindow dialog = new();
        using CancellationTokenRegistration registration = cancellationToken.Register(
            () => Dispatcher.UIThread.Post(dialog.Cancel));

        return await dialog.ShowDialog<CloseFailureDecision>(ownerWindow);
    }
}
