namespace Elvoro.AppDomain.Settings;

/// <summary>
/// The shipped defaults of <see cref="UserSettings"/> that other code falls back to, and the small
/// rules for values that are derived rather than stored.
/// </summary>
public static class UserSettingsDefaults
{
    public const string UndoGesture = "Ctrl+Z";
    public const string RedoGesture = "Ctrl+Y";
    public const string QuickOpenGesture = "Ctrl+P";
    public const string ZoomInGesture = "Ctrl+OemPlus";
    public const string ZoomOutGesture = "Ctrl+OemMinus";
    public const string ResetViewGesture = "Ctrl+D0";
    public const string FitGesture = "Ctrl+D9";
    public const string LinkAnnotateGesture = "Ctrl+K";
    public const string BoldGesture = "Ctrl+B";
    public const string ItalicGesture = "Ctrl+I";
    public const string UnderlineGesture = "Ctrl+U";
    public const string StrikethroughGesture = "Ctrl+Shift+X";
    public const string AddCommentGesture = "Ctrl+Alt+M";

    /// <summary>How many prose fonts <see cref="UserSettings.RecentDraftFonts"/> keeps.</summary>
    public const int MaxRecentDraftFonts = 5;

    /// <summary>
    /// The recommended name for a story-position layer: the innermost layer is the chapter, the one
    /// above it the part, and anything further out a book; with a single layer it is the chapter.
    /// </summary>
    public static string StoryAxisLayerNameForDepth(int depth, int layerCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(depth);
        int fromInnermost = layerCount - 1 - depth;
        return fromInnermost switch
        {
            <= 0 => "Chapter",
            1 => "Part",
            _ => "Book",
        };
    }

    /// <summary>
    /// Moves <paramref name="fontFamily"/> to the front of the recent prose fonts, once, keeping at
    /// most <see cref="MaxRecentDraftFonts"/>. A blank family changes nothing.
    /// </summary>
    public static void PromoteRecentDraftFont(UserSettings settings, string? fontFamily)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(fontFamily))
            return;

        string family = fontFamily.Trim();
        settings.RecentDraftFonts.RemoveAll(existing => string.Equals(existing, family, StringComparison.OrdinalIgnoreCase));
        settings.RecentDraftFonts.Insert(0, family);
        if (settings.RecentDraftFonts.Count > MaxRecentDraftFonts)
            settings.RecentDraftFonts.RemoveRange(MaxRecentDraftFonts, settings.RecentDraftFonts.Count - MaxRecentDraftFonts);
    }
}
