using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Shell;

/*
 * The shell's sidebar section catalog: the ordered, renamable, hideable
 * sections. Section keys are stable.
 */
internal static class ShellSectionCatalog
{
    /*
     * The catalog's section ids in default presentation order, each with its
     * key, default title, optional icon id and whether it can be removed.
     */
    internal static readonly IReadOnlyList<(Guid Id, string Key, string DefaultTitle, string? IconId, bool Removable)> Items =
    [
        (new Guid("95ef2bb8-a234-4f04-9000-000000000001"), "Workspace", "Workspace", null, false),
        (new Guid("95ef2bb8-a234-4f04-9000-000000000002"), "Corkboard", "Corkboard", null, false),
        (new Guid("95ef2bb8-a234-4f04-9000-000000000003"), "Map", "Map", null, false),
        (new Guid("95ef2bb8-a234-4f04-9000-000000000004"), "Library", "Library", null, false),
        (new Guid("95ef2bb8-a234-4f04-9000-000000000005"), "Analytics", "Analysis", null, false),
        (new Guid("95ef2bb8-a234-4f04-9000-000000000006"), "Goals", "Goals", null, false),
        (new Guid("95ef2bb8-a234-4f04-9000-000000000007"), "BetaReading", "Beta Reading", null, false),
        (new Guid("95ef2bb8-a234-4f04-9000-000000000008"), "Books", "Story", "book-open-text", false),
    ];

    /// <summary>
    /// Ordinal comparison: keys match case-sensitively, so "workspace" is treated as unknown.
    /// </summary>
    internal static IReadOnlySet<string> KnownKeys { get; } =
        Items.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);

    /*
     * Normalizes a hidden set: unknown keys and duplicates are dropped, and
     * if every section would be hidden, Workspace stays visible.
     */
    internal static List<string> NormalizeHidden(IEnumerable<string> hidden)
    {
        // A null input is treated as empty, which gives an empty hidden list.
        var normalized = (hidden ?? [])
            .Where(KnownKeys.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // After deduplication only known keys remain, so a count equal to the catalog size means
        // every section is hidden.
        if (normalized.Count == Items.Count)
        {
            // Only Workspace is shown again; the other sections stay hidden.
            normalized.Remove("Workspace");
        }

        return normalized;
    }

    // The default catalog entries in presentation order, with the index left
    // unassigned.
    internal static List<ReorderableNavigationItem> CreateItems() =>
        Items.Select(item => new ReorderableNavigationItem(item.Id, item.Key, item.DefaultTitle, item.IconId, -1, item.Removable)).ToList();
}

public class ViewModelBase : CommunityToolkit.Mvvm.ComponentModel.ObservableObject;
