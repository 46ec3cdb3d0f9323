using System;
using Avalonia.Input;
using Elvoro.AppDomain.Settings;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// The shell-level keystrokes — undo, redo, quick open — parsed from settings into Avalonia key gestures: one place for the fallback rule (an unparseable gesture means the default, never no shortcut at all).
/// </summary>
public sealed class ShellShortcutGestures
{
    public ShellShortcutGestures(UserSettings settings)
    {
        Refresh(settings);
    }

    /// <summary>
    /// Never null after construction, because the constructor calls Refresh.
    /// </summary>
    public KeyGesture Undo { get; private set; } = null!;

    public KeyGesture Redo { get; private set; } = null!;

    public KeyGesture QuickOpen { get; private set; } = null!;

    public void Refresh(UserSettings settings)
    {
        // Settings are checked on every refresh, not only at construction.
        ArgumentNullException.ThrowIfNull(settings);
        Undo = Parse(settings.UndoGesture, UserSettingsDefaults.UndoGesture);
        Redo = Parse(settings.RedoGesture, UserSettingsDefaults.RedoGesture);
        QuickOpen = Parse(settings.QuickOpenGesture, UserSettingsDefaults.QuickOpenGesture);
    }

    private static KeyGesture Parse(string text, string fallback)
    {
        try
        {
            // Null, empty or malformed text throws here and falls back to the default. A gesture
            // that parses but is unusual is accepted as given.
            return KeyGesture.Parse(text);
        }
        catch (Exception)
        {
            // The default is not protected, so a default that fails to parse throws out of Refresh
            // and leaves the earlier properties already updated.
            return KeyGesture.Parse(fallback);
        }
    }
}
