/*
 * Maps each ExploreCardKind to the text, destination and icon name that describe an Explore card,
 * with one switch expression per aspect. The methods share no state and can be called in any
 * order; each is a pure lookup on the kind alone. Every switch ends in a discard arm, so a kind
 * with no listed arm still gets a value: its enum name for the catalog name, an empty string for
 * the prerequisite and explanation, the Details pane for the destination, and a generic icon name.
 */
namespace Elvoro.VisualCore.Analytics.Explore;

/// <summary>
/// Keep the switches in step: adding an ExploreCardKind member without an arm in each method
/// quietly gives that kind the fallback values instead of a compile error.
/// </summary>
public static class ExploreCardKindDisplay
{
    /// <summary>
    /// The fallback uses kind.ToString(), so an unlisted kind still shows its enum member name (for
    /// example "RelationshipTags" if that arm were removed) rather than a blank label.
    /// </summary>
    public static string CatalogName(ExploreCardKind kind) => kind switch
    {
        ExploreCardKind.RelationshipTags => "Tag relationships",
        ExploreCardKind.TagPresence => "Tag presence by scene",
        ExploreCardKind.TraitLinks => "Tag links from traits",
        ExploreCardKind.CharactersLocationsBySection => "Characters and Locations by section",
        ExploreCardKind.ThreadAcrossTwoEndings => "Thread comparison across routes",
        ExploreCardKind.MainCastByScene => "Characters by scene",
        ExploreCardKind.CompareMostDifferentEndings => "Route comparison",
        ExploreCardKind.DraftShapeByChapter => "Word count by section",
        ExploreCardKind.StrongestMetricTurn => "Largest Metric change",
        ExploreCardKind.StrongestCharacterTurn => "Largest Character fortune change",
        ExploreCardKind.RelationshipReversal => "Relationship reversal",
        _ => kind.ToString()
    };

    /// <summary>
    /// Returns exactly the catalog name, so changing a CatalogName arm also changes the descriptive
    /// title for that kind.
    /// </summary>
    public static string DescriptiveTitle(ExploreCardKind kind) => CatalogName(kind);

    /// <summary>
    /// Each non-empty value is a lowercase clause ending in a full stop, so it reads as the tail of
    /// a sentence rather than standing alone. Unlisted kinds return an empty string, not null, so
    /// callers can concatenate it without a null check.
    /// </summary>
    public static string Prerequisite(ExploreCardKind kind) => kind switch
    {
        ExploreCardKind.RelationshipTags => "the project contains a relationship between two Tags.",
        ExploreCardKind.TagPresence => "a Tag appears in a scene.",
        ExploreCardKind.TraitLinks => "a trait links to another Tag.",
        ExploreCardKind.CharactersLocationsBySection => "a scene contains both Character and Location Tags.",
        ExploreCardKind.ThreadAcrossTwoEndings => "two saved routes have different Thread results.",
        ExploreCardKind.MainCastByScene => "a Character appears in a scene.",
        ExploreCardKind.CompareMostDifferentEndings => "two saved routes have different results.",
        ExploreCardKind.DraftShapeByChapter => "two sibling folders contain manuscript text.",
        ExploreCardKind.StrongestMetricTurn => "two scenes have values for the same Metric.",
        ExploreCardKind.StrongestCharacterTurn => "a Character has a fortune change.",
        ExploreCardKind.RelationshipReversal => "a relationship total crosses zero.",
        _ => string.Empty
    };

    /// <summary>
    /// Unlike CatalogName, the fallback here is an empty string, so an unlisted kind has a visible
    /// title but no explanation text.
    /// </summary>
    public static string Explanation(ExploreCardKind kind) => kind switch
    {
        ExploreCardKind.RelationshipTags => "Shows authored relationships between Tags in the selected scene walk.",
        ExploreCardKind.TagPresence => "Shows where Tags appear across the selected scene walk.",
        ExploreCardKind.TraitLinks => "Shows Tag links authored through traits.",
        ExploreCardKind.CharactersLocationsBySection => "Shows Characters and Locations that share scenes.",
        ExploreCardKind.ThreadAcrossTwoEndings => "Compares one Thread across two saved routes.",
        ExploreCardKind.MainCastByScene => "Shows Characters across the scene sequence.",
        ExploreCardKind.CompareMostDifferentEndings => "Compares the two saved routes with the largest difference in results.",
        ExploreCardKind.DraftShapeByChapter => "Compares word counts across story sections.",
        ExploreCardKind.StrongestMetricTurn => "Shows the largest scene-to-scene change for a Metric.",
        ExploreCardKind.StrongestCharacterTurn => "Shows the largest fortune change for a Character.",
        ExploreCardKind.RelationshipReversal => "Shows a relationship whose total changes sign.",
        _ => string.Empty
    };

    /// <summary>
    /// Guid.Empty in ActiveRouteId, CompareRouteId, MetricKeyId, FocusTagIds, RelationshipFromTagId
    /// and RelationshipToTagId only marks which fields a kind's destination uses; these switch arms
    /// never carry real ids. Kinds that set none of them open their pane with no preset filter.
    /// </summary>
    public static ExploreCardTarget DestinationShape(ExploreCardKind kind) => kind switch
    {
        ExploreCardKind.RelationshipTags => new ExploreCardTarget(PaneTarget.Links, LinksMode: Elvoro.VisualCore.Analytics.Graph.AnalyticsLinksMode.RelationshipTags),
        ExploreCardKind.TagPresence => new ExploreCardTarget(PaneTarget.Presence),
        ExploreCardKind.TraitLinks => new ExploreCardTarget(PaneTarget.Links, LinksMode: Elvoro.VisualCore.Analytics.Graph.AnalyticsLinksMode.TagLinks),
        ExploreCardKind.CharactersLocationsBySection => new ExploreCardTarget(PaneTarget.Links),
        ExploreCardKind.ThreadAcrossTwoEndings => new ExploreCardTarget(PaneTarget.Arcs, FocusTagIds: [Guid.Empty], ActiveRouteId: Guid.Empty, CompareRouteId: Guid.Empty),
        ExploreCardKind.MainCastByScene => new ExploreCardTarget(PaneTarget.Presence),
        ExploreCardKind.CompareMostDifferentEndings => new ExploreCardTarget(PaneTarget.Path),
        ExploreCardKind.DraftShapeByChapter => new ExploreCardTarget(PaneTarget.Manuscript),
        ExploreCardKind.StrongestMetricTurn => new ExploreCardTarget(PaneTarget.Arcs, MetricKeyId: Guid.Empty),
        ExploreCardKind.StrongestCharacterTurn => new ExploreCardTarget(PaneTarget.Arcs, FocusTagIds: [Guid.Empty]),
        ExploreCardKind.RelationshipReversal => new ExploreCardTarget(PaneTarget.Arcs, RelationshipFromTagId: Guid.Empty, RelationshipToTagId: Guid.Empty),
        _ => new ExploreCardTarget(PaneTarget.Details)
    };

    /// <summary>
    /// Returns an icon name string per kind. RelationshipTags and RelationshipReversal deliberately
    /// share "arrows-left-right", so the icon alone does not identify a kind; any unlisted kind
    /// gets "sparkle".
    /// </summary>
    public static string Glyph(ExploreCardKind kind) => kind switch
    {
        ExploreCardKind.RelationshipTags => "arrows-left-right",
        ExploreCardKind.TagPresence => "tag",
        ExploreCardKind.TraitLinks => "share-network",
        ExploreCardKind.CharactersLocationsBySection => "users-three",
        ExploreCardKind.ThreadAcrossTwoEndings => "git-branch",
        ExploreCardKind.MainCastByScene => "users",
        ExploreCardKind.CompareMostDifferentEndings => "git-compare",
        ExploreCardKind.DraftShapeByChapter => "text-aa",
        ExploreCardKind.StrongestMetricTurn => "chart-line-up",
        ExploreCardKind.StrongestCharacterTurn => "trend-up",
        ExploreCardKind.RelationshipReversal => "arrows-left-right",
        _ => "sparkle"
    };
}
