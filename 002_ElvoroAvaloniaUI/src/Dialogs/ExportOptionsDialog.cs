/*
 * Opens a modal export-options window for an export view model and settings target, returning the
 * dialog's boolean result.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Export.ViewModels;

namespace Elvoro.AvaloniaUI.Dialogs;

public static class ExportOptionsDialog
{
    public static async Task<bool> ChooseAsync(TopLevel? owner, ExportViewModel export, ExportSettingsTarget target)
    {
        ArgumentNullException.ThrowIfNull(export);

        // ShowDialog needs a Window owner, so a null or non-window TopLevel returns false without
        // showing anything.
        if (owner is not Window window)
        {
            return false;
        }

        var dialog = new ExportOptionsWindow();
        dialog.Initialize(export, target);
        return await dialog.ShowDialog<bool>(window);
    }
}
