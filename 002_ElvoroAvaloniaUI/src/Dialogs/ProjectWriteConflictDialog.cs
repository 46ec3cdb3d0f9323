using Avalonia.Controls;
using Elvoro.AppDomain;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Exposes the two choices that the coordinator can execute without ever offering
/// to overwrite an unknown on-disk project.
/// </summary>
public sealed class ProjectWriteConflictDialog : IProjectWriteConflictDialog
{
    public async Task<ProjectWriteConflictDecision> ShowAsync(
        TopLevel? owner,
        CancellationToken cancellationToken = default)
    {
        // Unlike the other dialogs, cancellation never throws here; it maps to Cancel, the choice
        // that leaves the on-disk project alone.
        if (cancellationToken.IsCancellationRequested)
            return ProjectWriteConflictDecision.Cancel;

        var result = await MessageDialog.ConfirmAsync(
            owner,
            "Project Changed on Disk",
            "This project changed after it was opened. Elvoro will not overwrite it. Use Save As to move this live session to a verified new project folder.",
            "Save As…",
            null,
            MessageTone.Warning,
            "Cancel");
        // Anything but the primary button, including dismissal, becomes Cancel, so overwriting is
        // never reachable from this dialog.
        return result == MessageResult.Primary
            ? ProjectWriteConflictDecision.SaveAs
            : ProjectWriteConflictDecision.Cancel;
    }
}
