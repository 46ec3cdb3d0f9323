using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AvaloniaUI.Shared.Picker;

/// <summary>
/// Builds the flattened group + filter rows the <see cref="GpuFontPicker"/> dropdown
/// renders. Three groups, in order:
///   1. <c>(App default)</c> (always present) — the inherit-from-app override.
///   2. MRU recent (<c>Fonts.Recent</c>) — the top-N fonts this consumer has recently
///      applied. Hidden when empty (cold start before the first pick).
///   3. Every installed font family for the active provider — full alphabetical list,
///      so users can still reach a font that isn't part of their usual rotation.
/// The same family can appear in both "Recent" and "All" without conflict — the dropdown
/// is a presentation, the underlying list values are independent family-name strings.
/// </summary>
internal static class FontPickerGrouping
{
    public const string AppDefaultLabel = "(App default)";

    private const string AppGroupHeader = "App";
    private const string RecentGroupHeader = "Recent";
    private const string AllFontsGroupHeader = "All fonts";

    /// <summary>
    /// Rows come back flat, in group order App, Recent, All, each a header followed by its matches.
    /// A group with no matches is dropped whole, header included, so an empty result is possible.
    /// </summary>
    public static List<FontPickerRow> Build(
        IReadOnlyList<string> installedFontFamiliesSorted,
        IReadOnlyList<string> recentFontFamilies,
        string? searchText,
        bool showAppDefault = true)
    {
        // A null or whitespace-only search counts as empty and matches every candidate.
        var query = (searchText ?? string.Empty).Trim();
        var rows = new List<FontPickerRow>();

        if (showAppDefault)
        {
            // The App default row shows its label but commits an empty family name, which is how
            // the pick means "inherit from the app".
            AppendGroup(rows, AppGroupHeader, new[] { AppDefaultLabel }, query,
                displayName => displayName == AppDefaultLabel ? string.Empty : displayName);
        }
        // A null or empty recent list skips the group. The installed list has no such guard and
        // must not be null.
        if (recentFontFamilies != null && recentFontFamilies.Count > 0)
        {
            AppendGroup(rows, RecentGroupHeader, recentFontFamilies, query, displayName => displayName);
        }
        AppendGroup(rows, AllFontsGroupHeader, installedFontFamiliesSorted, query, displayName => displayName);

        return rows;
    }

    private static void AppendGroup(
        List<FontPickerRow> rows,
        string header,
        IReadOnlyList<string> candidateDisplayNames,
        string query,
        System.Func<string, string> toFamilyName)
    {
        // The match is an ordinal case-insensitive substring test on the display name, so "ari"
        // matches "Arial".
        var matching = candidateDisplayNames
            .Where(name => query.Length == 0 || name.Contains(query, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matching.Count == 0) return;

        rows.Add(new FontPickerRow(header, IsHeader: true, FamilyName: null));
        foreach (var name in matching)
        {
            rows.Add(new FontPickerRow(name, IsHeader: false, FamilyName: toFamilyName(name)));
        }
    }
}

/// <summary>
/// One row in the flattened font-picker list — either a group header (no FamilyName)
/// or a selectable entry (FamilyName is the value to commit on pick — empty string
/// for the App default row).
/// </summary>
public sealed record FontPickerRow(string DisplayName, bool IsHeader, string? FamilyName);
