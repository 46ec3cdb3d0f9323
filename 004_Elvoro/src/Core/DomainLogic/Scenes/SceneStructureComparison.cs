namespace Elvoro.Core.DomainLogic.Scenes;

/// <summary>
/// One category in which two scene snapshots differ, with a short label for display, such as
/// "Summary: changed" or "Beats: 1 added, 2 changed".
/// </summary>
public sealed record SceneDifference(SceneDifferenceCategory Category, string Label);

/// <summary>
/// Compares two <see cref="SceneComparisonSnapshot"/>s field by field. Signatures differ when their
/// strings differ (ordinal); collection items are matched by <see cref="SceneComparisonIdentity"/>
/// and counted as added, removed or changed (a different content signature), and a reorder of the
/// shared items counts only when either collection has OrderMatters set.
/// </summary>
public static class SceneStructureComparison
{
    /// <summary>
    /// At most one difference per category, in the order of <see cref="SceneDifferenceCategory"/>;
    /// an empty list means the snapshots hold the same content.
    /// </summary>
    public static IReadOnlyList<SceneDifference> Compare(SceneComparisonSnapshot current, SceneComparisonSnapshot alternate)
    {
        var differences = new List<SceneDifference>();
        foreach (SceneDifferenceCategory category in Enum.GetValues<SceneDifferenceCategory>())
        {
            var parts = new List<string>();
            switch (category)
            {
                case SceneDifferenceCategory.Manuscript:
                    AddSignature(parts, current.ManuscriptSignature, alternate.ManuscriptSignature, "changed");
                    break;
                case SceneDifferenceCategory.Summary:
                    AddSignature(parts, current.SummarySignature, alternate.SummarySignature, "changed");
                    break;
                case SceneDifferenceCategory.Beats:
                    AddCollection(parts, current.Beats, alternate.Beats);
                    break;
                case SceneDifferenceCategory.Markers:
                    AddCollection(parts, current.Markers, alternate.Markers);
                    break;
                case SceneDifferenceCategory.Metrics:
                    AddCollection(parts, current.Metrics, alternate.Metrics);
                    break;
                case SceneDifferenceCategory.Tags:
                    AddCollection(parts, current.Tags, alternate.Tags);
                    break;
                case SceneDifferenceCategory.Notes:
                    // The notes text and the attached notes share one category.
                    AddSignature(parts, current.NotesSignature, alternate.NotesSignature, "text changed");
                    AddCollection(parts, current.Notes, alternate.Notes);
                    break;
                case SceneDifferenceCategory.Outcomes:
                    AddCollection(parts, current.Outcomes, alternate.Outcomes);
                    break;
                case SceneDifferenceCategory.Relationships:
                    AddCollection(parts, current.Relationships, alternate.Relationships);
                    break;
                case SceneDifferenceCategory.Status:
                    AddSignature(parts, current.StatusSignature, alternate.StatusSignature, "changed");
                    break;
                case SceneDifferenceCategory.PointOfView:
                    AddSignature(parts, current.PointOfViewSignature, alternate.PointOfViewSignature, "changed");
                    break;
                case SceneDifferenceCategory.OnScreen:
                    AddSignature(parts, current.OnScreenSignature, alternate.OnScreenSignature, "changed");
                    break;
                case SceneDifferenceCategory.Metadata:
                    AddSignature(parts, current.MetadataSignature, alternate.MetadataSignature, "changed");
                    break;
            }

            if (parts.Count > 0)
                differences.Add(new SceneDifference(category, $"{DisplayName(category)}: {string.Join(", ", parts)}"));
        }

        return differences;
    }

    private static void AddSignature(List<string> parts, string current, string alternate, string label)
    {
        if (!string.Equals(current ?? string.Empty, alternate ?? string.Empty, StringComparison.Ordinal))
            parts.Add(label);
    }

    private static void AddCollection(List<string> parts, SceneComparisonCollection? current, SceneComparisonCollection? alternate)
    {
        IReadOnlyList<SceneComparisonItem> currentItems = current?.Items ?? [];
        IReadOnlyList<SceneComparisonItem> alternateItems = alternate?.Items ?? [];

        // The first item under an identity stands for it.
        var currentById = new Dictionary<SceneComparisonIdentity, SceneComparisonItem>();
        foreach (SceneComparisonItem item in currentItems)
            currentById.TryAdd(item.StableId, item);
        var alternateById = new Dictionary<SceneComparisonIdentity, SceneComparisonItem>();
        foreach (SceneComparisonItem item in alternateItems)
            alternateById.TryAdd(item.StableId, item);

        int added = alternateById.Keys.Count(id => !currentById.ContainsKey(id));
        int removed = currentById.Keys.Count(id => !alternateById.ContainsKey(id));
        int changed = currentById.Count(pair =>
            alternateById.TryGetValue(pair.Key, out SceneComparisonItem? other)
            && !string.Equals(pair.Value.ContentSignature ?? string.Empty, other.ContentSignature ?? string.Empty, StringComparison.Ordinal));

        if (added > 0)
            parts.Add($"{added} added");
        if (removed > 0)
            parts.Add($"{removed} removed");
        if (changed > 0)
            parts.Add($"{changed} changed");

        if (current?.OrderMatters == true || alternate?.OrderMatters == true)
        {
            // Only the items both sides hold are compared for order, so an insertion alone is not a
            // reorder.
            IEnumerable<SceneComparisonIdentity> currentOrder =
                currentItems.Select(item => item.StableId).Distinct().Where(alternateById.ContainsKey);
            IEnumerable<SceneComparisonIdentity> alternateOrder =
                alternateItems.Select(item => item.StableId).Distinct().Where(currentById.ContainsKey);
            if (!currentOrder.SequenceEqual(alternateOrder))
                parts.Add("reordered");
        }
    }

    private static string DisplayName(SceneDifferenceCategory category) => category switch
    {
        SceneDifferenceCategory.PointOfView => "Point of view",
        SceneDifferenceCategory.OnScreen => "On screen",
        _ => category.ToString()
    };
}
