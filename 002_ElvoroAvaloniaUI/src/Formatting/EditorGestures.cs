using Avalonia.Input;
using Elvoro.AppDomain.Settings;

namespace Elvoro.AvaloniaUI.Formatting;

/// <summary>
/// The rich-text editor key bindings, parsed from the (editable) user
/// preferences. A malformed preference falls back to the shipped default
/// rather than failing, so a hand-edited file can never break editing.
/// </summary>
public sealed class EditorGestures
{
    /// <summary>
    /// Parses the configured gestures from user preferences.
    /// </summary>
    public EditorGestures(UserSettings settings)
    {
        // Rejects a null settings object before any parsing, so a null is never mistaken for a
        // malformed entry and silently given defaults.
        ArgumentNullException.ThrowIfNull(settings);

        // Each gesture is parsed on its own, so one bad entry resets only that binding to its
        // default and the others keep their configured values.
        Link = Parse(settings.LinkAnnotateGesture, UserSettingsDefaults.LinkAnnotateGesture);
        Bold = Parse(settings.BoldGesture, UserSettingsDefaults.BoldGesture);
        Italic = Parse(settings.ItalicGesture, UserSettingsDefaults.ItalicGesture);
        Underline = Parse(settings.UnderlineGesture, UserSettingsDefaults.UnderlineGesture);
        Strikethrough = Parse(settings.StrikethroughGesture, UserSettingsDefaults.StrikethroughGesture);
        AddComment = Parse(settings.AddCommentGesture, UserSettingsDefaults.AddCommentGesture);
    }

    /// <summary>
    /// Promote the selection to a link annotation and edit its target.
    /// </summary>
    public KeyGesture Link { get; }

    /// <summary>
    /// Toggle bold over the selection.
    /// </summary>
    public KeyGesture Bold { get; }

    /// <summary>
    /// Toggle italic over the selection.
    /// </summary>
    public KeyGesture Italic { get; }

    /// <summary>
    /// Toggle underline over the selection.
    /// </summary>
    public KeyGesture Underline { get; }

    /// <summary>
    /// Toggle strikethrough over the selection.
    /// </summary>
    public KeyGesture Strikethrough { get; }

    /// <summary>
    /// Add a comment annotation to the selection.
    /// </summary>
    public KeyGesture AddComment { get; }

    /// <summary>
    /// Parses a gesture, using the fallback if the preference is blank or
    /// malformed.
    /// </summary>
    private static KeyGesture Parse(string text, string fallback)
    {
        try
        {
            // KeyGesture.Parse throws on blank or malformed text. Catching every exception type
            // lets any parse failure fall back, rather than only the expected format errors.
            return KeyGesture.Parse(text);
        }
        catch (System.Exception)
        {
            // The fallback is not guarded. If a default string itself fails to parse, the
            // exception leaves the constructor.
            return KeyGesture.Parse(fallback);
        }
    }
}
