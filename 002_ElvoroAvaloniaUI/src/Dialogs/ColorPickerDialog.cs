using Avalonia.Controls;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Shows the ColorPicker using the AvaloniaUI flat-window pattern.
/// </summary>
public static class ColorPickerDialog
{
    /// <summary>
    /// Shows the color picker modelessly bound to the owner.
    /// Returns the chosen color, or null if the user cancels.
    /// </summary>
    public static async Task<Color?> ShowAsync(
        string title,
        Color initial,
        TopLevel topLevel,
        Action<Color>? previewColor = null,
        bool rememberIncomingColorsInRecent = false)
    {
        // A picker needs a Window to attach to; any other TopLevel returns null, which is the same
        // result as a cancel.
        if (topLevel is not Window owner)
        {
            return null;
        }

        var picker = new ColorPickerWindow();
        picker.Initialize(title, initial, owner, previewColor, rememberIncomingColorsInRecent);
        // Show is modeless, so the owner stays usable; the result is awaited from the picker's
        // Result instead of from a dialog return value.
        picker.Show(owner);
        return await picker.Result;
    }
}
