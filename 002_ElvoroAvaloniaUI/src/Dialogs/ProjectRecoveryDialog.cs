/*
 * Shows three fixed-text project recovery prompts through the shared MessageDialog presenter and
 * either maps the result to a bool or just waits for dismissal. Each method checks the token
 * before and after the dialog, because the token is never passed to the dialog itself.
 */
using Avalonia.Controls;
using Elvoro.AppDomain;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Production recovery prompts reuse the native app dialog presenter, without adding
/// another XAML surface or a structured close path.
/// </summary>
internal sealed class ProjectRecoveryDialog : IProjectRecoveryDialog
{
    public async Task<bool> ConfirmRestoreAsCopyAsync(
        TopLevel owner,
        CancellationToken cancellationToken = default)
    {
        // When the token is already cancelled, the caller gets no prompt at all.
        cancellationToken.ThrowIfCancellationRequested();
        var result = await MessageDialog.ConfirmAsync(
            owner,
            "Verified Recovery Available",
            "Elvoro could not open this project, but found a verified recovery copy. Restore it into a new project folder?",
            "Restore Copy",
            null,
            MessageTone.Warning,
            "Not Now");
        // A cancellation that arrives while the prompt is open is seen only here, and it throws
        // instead of returning the user's answer.
        cancellationToken.ThrowIfCancellationRequested();
        // Only the primary Restore Copy button counts as consent, so Not Now or any other result
        // returns false.
        return result == MessageResult.Primary;
    }

    public async Task NoticeLeaseUnavailableAsync(
        TopLevel owner,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await MessageDialog.NoticeAsync(
            owner,
            "Project Already Open",
            "This project is already open for writing in another Elvoro window.",
            MessageTone.Warning,
            "OK");
        // As in the confirmation, a token cancelled while the notice was up surfaces as
        // OperationCanceledException after the dialog closes.
        cancellationToken.ThrowIfCancellationRequested();
    }

    public async Task NoticeRestoredCopyNotOpenedAsync(
        TopLevel owner,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await MessageDialog.NoticeAsync(
            owner,
            "Recovery Copy Created",
            "The verified copy was restored, but the current project stayed open. You can open the restored copy later.",
            MessageTone.Info,
            "OK");
        cancellationToken.ThrowIfCancellationRequested();
    }
}
