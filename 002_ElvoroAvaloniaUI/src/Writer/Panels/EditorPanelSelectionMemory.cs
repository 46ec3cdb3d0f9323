using Elvoro.AppDomain.Settings;

namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
///     The panel pair each editor subject remembers between appearances, kept in
///     <see cref="UserSettings.EditorPanelSelections" /> keyed by subject kind.
/// </summary>
public static class EditorPanelSelectionMemory
{
    /// <summary>
    /// Enum names cannot contain this character, so one split always separates the sides.
    /// </summary>
    private const char SideSeparator = '|';

    /// <summary>
    ///     Applies whatever is remembered on <paramref name="subject" /> into <paramref name="slots" />, and does
    ///     nothing at all when nothing is remembered. Records the pair applied, so the echo of that write is not
    ///     remembered again.
    /// </summary>
    public static void Seed(EditorPanelSlots slots, UserSettings settings, EditorSubjectKind subject)
    {
        ArgumentNullException.ThrowIfNull(slots);
        ArgumentNullException.ThrowIfNull(settings);

        // Seeding is per subject kind, not per subject, so every scene editor starts from the same
        // remembered pair.
        var selection = Recall(settings, subject);
        if (selection is null)
        {
            return;
        }

        // The pair was already applied to these slots.
        if (selection == slots.SelectionMemo)
        {
            return;
        }

        var (left, right) = Parse(selection);

        // Only kinds are restored; subject ids of reference panels are not stored and come back
        // empty unless the kind is unchanged.
        slots.ApplySelection(left, right);

        slots.SelectionMemo = selection;
    }

    /// <summary>
    ///     Stores what is currently chosen on <paramref name="slots" /> against <paramref name="subject" />, and says
    ///     whether it had anything to write. Records the pair as the slots' memo even when there is nothing to write.
    /// </summary>
    /// <remarks>Written to the dictionary and not saved; saving is the caller's business.</remarks>
    public static bool Remember(EditorPanelSlots slots, UserSettings settings, EditorSubjectKind subject)
    {
        ArgumentNullException.ThrowIfNull(slots);
        ArgumentNullException.ThrowIfNull(settings);

        var selection = Format(slots);

        // Set before the comparison so the memo matches what was just formatted even when the
        // settings already hold it.
        slots.SelectionMemo = selection;

        // An unchanged pair reports false so the caller can skip saving.
        if (Recall(settings, subject) == selection)
        {
            return false;
        }

        // The key is the enum name, so renaming an EditorSubjectKind member orphans what was
        // stored under the old name.
        settings.EditorPanelSelections[subject.ToString()] = selection;
        return true;
    }

    /// <summary>What was put away for <paramref name="subject" />, or <see langword="null" /> if nothing has been.</summary>
    public static string? Recall(UserSettings settings, EditorSubjectKind subject)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return settings.EditorPanelSelections.TryGetValue(subject.ToString(), out var selection) ? selection : null;
    }

    /// <summary>The storage form of <paramref name="slots" />: its chosen kinds, left side first, joined by one character neither name can contain.</summary>
    public static string Format(EditorPanelSlots slots)
    {
        ArgumentNullException.ThrowIfNull(slots);

        // Uses the chosen slots, not the shown ones, so a kind hidden by the offer set is still
        // remembered. Example: Comments chosen left, nothing right gives "Comments|".
        return $"{Name(slots.ChosenOn(EditorPanelSide.Left))}{SideSeparator}{Name(slots.ChosenOn(EditorPanelSide.Right))}";
    }

    /// <remarks>The subject id is deliberately not part of it.</remarks>
    private static string Name(EditorPanelSlot slot) => slot.Kind?.ToString() ?? string.Empty;

    /// <summary>
    ///     What the storage form above means. An empty name stands for a side with no panel, and a name that does not
    ///     parse as one stands for the same, so a pair written by another version, or read off a hand-edited settings
    ///     file, never fails to seed the editor it belongs to.
    /// </summary>
    public static (EditorPanelKind? Left, EditorPanelKind? Right) Parse(string selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // A string with no separator gives one part, so the right side is empty; parts beyond the
        // second are ignored.
        var parts = selection.Split(SideSeparator);
        return (ParseKind(parts.Length > 0 ? parts[0] : string.Empty),
            ParseKind(parts.Length > 1 ? parts[1] : string.Empty));
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings and values outside the defined members, so such a
    /// number yields a kind rather than null.
    /// </summary>
    private static EditorPanelKind? ParseKind(string name) =>
        Enum.TryParse<EditorPanelKind>(name, out var kind) ? kind : null;
}
