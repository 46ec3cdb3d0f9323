using Avalonia.Controls;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Presents the publishing decision that must be known before native save UI.
/// </summary>
public static class ViewerPublishScopeDialog
{
    /// <summary>Shows the modal option set, or returns null for an abandoned decision.</summary>
    public static async Task<ViewerPublishChoice?> ChooseAsync(
        TopLevel? owner,
        IReadOnlyList<ViewerPublishBookOption> bookOptions,
        ViewerInclusionViewModel inclusion)
    {
        // Inclusion is validated before the owner check, so a null inclusion throws even when no
        // dialog would be shown.
        ArgumentNullException.ThrowIfNull(inclusion);
        // ShowDialog needs a Window parent; any other TopLevel, or null, is treated as an
        // abandoned decision.
        if (owner is not Window parent)
            return null;
        var window = new ViewerPublishScopeWindow();
        window.Initialize(bookOptions, inclusion);
        return await window.ShowDialog<ViewerPublishChoice?>(parent);
    }
}
