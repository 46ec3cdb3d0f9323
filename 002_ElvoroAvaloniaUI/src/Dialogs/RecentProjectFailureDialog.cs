/*
 * Asks, with a caller-supplied title and body, whether a failing recent-project entry should be
 * removed, and uses the danger tone.
 */
using Avalonia.Controls;
using Elvoro.AppDomain;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Presents a removal-only recovery action without introducing a bespoke dialog.
/// </summary>
internal sealed class RecentProjectFailureDialog : IRecentProjectFailureDialog
{
    public async Task<bool> ConfirmRemoveAsync(
        TopLevel owner,
        string title,
        string body,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = await MessageDialog.ConfirmAsync(
            owner,
            title,
            body,
            "Remove from Recent Projects",
            null,
            MessageTone.Danger,
            "Dismiss");
        // A cancellation during the open prompt throws here instead of returning the choice.
        cancellationToken.ThrowIfCancellationRequested();
        // Dismiss or any other non-primary result returns false.
        return result == MessageResult.Primary;
    }
}
