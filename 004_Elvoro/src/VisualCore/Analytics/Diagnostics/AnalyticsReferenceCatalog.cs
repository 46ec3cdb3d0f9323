using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// Every reviewable check finding, in calm language, grouped under the severity level the
/// classifier reports it at. Derived from <see cref="ReviewFindingKind"/> so the catalog cannot
/// drift from the classifier; each reference carries the destination reached from it so the
/// reference makes no claim the destinations do not keep.
public sealed record ReviewCheckReference(ReviewFindingKind Kind, string Glyph, string Label, ReviewSeverity Severity, string Trigger, bool OffersDrillIn)
{
    /// <summary>
    /// Null when the resolver has no destination for this kind, which also makes DestinationText
    /// null.
    /// </summary>
    public string? Destination => AnalyticsDestinationResolver.ForReviewKind(Kind)?.Display;
    public string? DestinationText => Destination is { } destination ? $"Opens: {destination}" : null;
}

/// A severity level of the check levels, with what it means and the checks reported at it.
/// Levels with no check finding today are omitted.
public sealed record ReviewSeverityTierReference(ReviewSeverity Severity, string Label, string Meaning, IReadOnlyList<ReviewCheckReference> Checks);

/// An explore-analytics view with what it shows and its prerequisite, besides where it opens.
public sealed record ExploreViewReference(ExploreCardKind Kind, string Glyph, string Title, string Destination, string Explanation, string Prerequisite)
{
    public string DestinationText => $"Opens: {Destination}";
    public string ShownWhenText => $"Shown when {Prerequisite}";
}

/// The Analytics command's reference body: the full catalog of check levels and explore views.
/// Static and project-independent — the entries are definitions, not findings about this project.
public static class AnalyticsReferenceCatalog
{
    /// <summary>
    /// Fixed section headings and intros shown with the reference body; they do not vary per
    /// project.
    /// </summary>
    public const string ReviewSectionTitle = "Checks";
    public const string ReviewSectionIntro = "Checks based on project content.";
    public const string ExploreSectionTitle = "Explore views";
    public const string ExploreSectionIntro = "Explore views, what they show, and when they appear.";

    /// <summary>
    /// One tier per ReviewSeverity in enum declaration order, each holding the finding kinds whose
    /// display severity matches, also in enum order; tiers that end up empty are filtered out after
    /// construction.
    /// </summary>
    public static IReadOnlyList<ReviewSeverityTierReference> ReviewTiers() =>
    [
        .. Enum.GetValues<ReviewSeverity>().Select(severity => new ReviewSeverityTierReference(
            severity,
            ReviewSeverityDisplay.Label(severity),
            ReviewSeverityDisplay.Meaning(severity),
            [.. Enum.GetValues<ReviewFindingKind>()
                .Where(kind => ReviewFindingKindDisplay.Severity(kind) == severity)
                .Select(ReviewCheck)])).Where(tier => tier.Checks.Count > 0)
    ];

    /// <summary>
    /// Every ExploreCardKind gets an entry in enum order, none filtered; unlike review kinds, the
    /// explore resolver's result is dereferenced directly, so each kind must resolve to a
    /// destination.
    /// </summary>
    public static IReadOnlyList<ExploreViewReference> ExploreViews() =>
    [
        .. Enum.GetValues<ExploreCardKind>().Select(kind => new ExploreViewReference(
            kind,
            ExploreCardKindDisplay.Glyph(kind),
            ExploreCardKindDisplay.DescriptiveTitle(kind),
            AnalyticsDestinationResolver.ForExploreKind(kind).Display,
            ExploreCardKindDisplay.Explanation(kind),
            ExploreCardKindDisplay.Prerequisite(kind)))
    ];

    /// <summary>
    /// Trigger is filled from the kind's Explanation text, and Severity is read from the same
    /// source ReviewTiers groups by, so each check always lands in its own tier.
    /// </summary>
    private static ReviewCheckReference ReviewCheck(ReviewFindingKind kind) => new(
        kind,
        ReviewFindingKindDisplay.Glyph(kind),
        ReviewFindingKindDisplay.Label(kind),
        ReviewFindingKindDisplay.Severity(kind),
        ReviewFindingKindDisplay.Explanation(kind),
        ReviewFindingKindDisplay.OffersDrillIn(kind));
}
