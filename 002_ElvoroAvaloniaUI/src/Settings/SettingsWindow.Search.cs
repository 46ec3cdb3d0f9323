using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Automation;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Elvoro.AvaloniaUI.Settings;

/// <summary>
/// One searchable settings entry: which tab it lives on and what to reveal.
/// </summary>
internal sealed class SettingsSearchResult
{
    /// <summary>Sorts after every real <see cref="MatchRank"/>.</summary>
    internal const int NoMatchRank = 4;

    public SettingsSearchResult(string tabHeader, string label, string description,
        TabItem tab, Control target)
    {
        TabHeader = tabHeader;
        Label = label;
        Description = description;
        Tab = tab;
        Target = target;
    }

    /// <summary>The tab the setting lives on (e.g. <c>General</c>).</summary>
    public string TabHeader { get; }

    /// <summary>The setting's own label (e.g. <c>Action History</c>).</summary>
    public string Label { get; }

    /// <summary>
    /// The setting's explanatory label, or <see cref="string.Empty"/> — searched too,
    /// so a search for <c>"undo"</c> finds the entry whose own label is just
    /// <c>Action History</c>.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Both halves of the path, tab first — what the popup shows.
    /// </summary>
    public string Destination => TabHeader + " › " + Label;

    internal TabItem Tab { get; }

    internal Control Target { get; }

    /// <summary>
    /// Rank of where <paramref name="query"/> matches — a label match beats a tab or
    /// description match. Lower is better.
    /// </summary>
    internal int MatchRank(string query)
    {
        // First match wins, so order sets the rank: label prefix 0, label anywhere 1, tab 2,
        // description 3, else NoMatchRank. For query "hist", "Action History" ranks 1, not 0.
        if (Label.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 0;
        if (Label.Contains(query, StringComparison.OrdinalIgnoreCase)) return 1;
        if (TabHeader.Contains(query, StringComparison.OrdinalIgnoreCase)) return 2;
        // Description is never null in these checks only if callers pass string.Empty for no
        // description.
        if (Description.Contains(query, StringComparison.OrdinalIgnoreCase)) return 3;
        return NoMatchRank;
    }

    /// <summary>
    /// Scrolls the setting's control into view.
    /// </summary>
    internal void Reveal()
    {
        // Only scrolls; switching to Tab first is left to the caller, since a control on an
        // unselected tab is not on screen.
        Target.BringIntoView();
    }
}
