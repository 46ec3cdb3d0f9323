/*
 * Confirms quitting a project that stopped after an internal consistency failure, and returns true
 * only when the user picks Quit.
 */
using Avalonia.Controls;
using Elvoro.AppDomain;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Avalonia implementation of the deliberately small unsafe-close confirmation.
/// </summary>
internal sealed class UnsafeProjectCloseDialog : IUnsafeProjectCloseDialog
{
    public async Task<bool> ConfirmAsync(
        TopLevel owner,
        CancellationToken cancellationToken = default)
    {
        // When the token is already cancelled, no prompt is shown.
        cancellationToken.ThrowIfCancellationRequested();
        var result = await MessageDialog.ConfirmAsync(
            owner,
            "Quit Without Saving?",
            "This project stopped after an internal consistency failure, so there is nothing new to save. The last good copy on disk is untouched.",
            "Quit",
            null,
            MessageTone.Warning,
            "Cancel");
        // The token is not given to the dialog, so a cancellation during the prompt is raised only
        // after the dialog closes.
        cancellationToken.ThrowIfCancellationRequested();
        return result == MessageResult.Primary;
    }
}
