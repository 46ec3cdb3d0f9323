/*
 * Initializes the import-target window with the request before showing it modally over the owner,
 * and returns its choice, or null when the owner is not a Window.
 */
using Avalonia.Controls;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;

namespace Elvoro.AvaloniaUI.Dialogs;

public static class BetaImportTargetDialog
{
    public static async Task<BetaImportTargetChoice?> ChooseAsync(TopLevel? owner, BetaImportTargetRequest request)
    {
        if (owner is not Window parent) return null;
        var dialog = new BetaImportTargetWindow();
        dialog.Initialize(request);
        return await dialog.ShowDialog<BetaImportTargetChoice?>(parent);
    }
}
