using System.Linq;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// <summary>An author-facing display description for one implemented problem or insight kind.</summary>
public sealed record TrackedCheckKind(string Glyph, string Label, Review.ReviewSeverity Severity, string Explanation);

/// <summary>A small family of tracked checks sharing one presentation intro.</summary>
public sealed record TrackedCheckFamily(
    string Title,
    string Intro,
    IReadOnlyList<TrackedCheckKind> Kinds)
{
    /// <summary>True when the family currently has any concrete members to show.</summary>
    public bool HasKinds => Kinds.Count > 0;
}

/// <summary>
/// Builds the Diagnostics hub's conservative coverage list from the families Elvoro already implements.
/// Structural/neutral families intentionally contribute no coverable members until a specific check exists.
/// <para>
/// Diagnostics-only. Its membership comes from review findings, Analytics insights, and Explore
/// cards—never master scene-used or asset-used status.
/// </para>
/// </summary>
public static class TrackedChecksCatalog
{
    /// <summary>Returns the five families in the Diagnostics hub's deliberate order.</summary>
    public static IReadOnlyList<TrackedCheckFamily> BuildFamilies()
        =>
        [
            new(
                "Review checks",
                "Reliable checks over your own entered data. Each item reports a contradiction or an explicit gap," +
                " never an opinion about the story you chose to tell.",
                Enum.GetValues<Review.ReviewFindingKind>()
                    .Select(kind => new TrackedCheckKind(
                        Review.ReviewFindingKindDisplay.Glyph(kind),
                        Review.ReviewFindingKindDisplay.Label(kind),
                        Review.ReviewFindingKindDisplay.Severity(kind),
                        Review.ReviewFindingKindDisplay.Explanation(kind)))
                    .ToArray()),
            new(
                "Explore views",
                "Useful views assembled from your project. A card appears only when its explicit data exists," +
                " and opening it configures an existing Analytics view.",
                Enum.GetValues<Explore.ExploreCardKind>()
                    .Select(kind => new TrackedCheckKind(
                        Explore.ExploreCardKindDisplay.Glyph(kind),
                        Explore.ExploreCardKindDisplay.CatalogName(kind),
                        Review.ReviewSeverity.Informational,
                        Explore.ExploreCardKindDisplay.Explanation(kind)))
                    .ToArray()),
            new(
                "Nonlinear order",
                "A neutral view comparing where scenes are told with where they occur in story time. It shows the" +
                " shape of your chronology; it does not call out-of-order storytelling a problem.",
                []),
            new(
                "Unused world entries",
                "A neutral utility listing defined worldbuilding Tags that never appear in the selected scenes." +
                " Background that never reaches the page can still be intentional.",
                []),
            new(
                "World coverage",
                "A gauge of how much defined worldbuilding appears on the page. It is a number, not a target or a warning.",
                [])
        ];
}
