namespace Elvoro.VisualCore.Analytics.Explore;

// An Explore card in the evidence vocabulary with its evidence. The
// vocabulary is Signpost | Runway | Rhythm | Experiment | Cohorts.
public sealed record ExploreCard(
    ExploreCardKind Kind,
    string Subheading,
    string Evidence,
    ExploreCardTarget Target,
    IReadOnlyList<ExploreCardAction>? FollowUps = null,
    string FollowUpNoun = "")
{
    // The title is the attention vocabulary's published label.
    public string Title => ExploreCardKindDisplay.DescriptiveTitle(Kind);

    public const int MaxVisibleFollowUps = 4;

    /// <summary>
    /// Null from the constructor becomes an empty list, so the members below never see a null
    /// FollowUps.
    /// </summary>
    public IReadOnlyList<ExploreCardAction> FollowUps { get; init; } =
        FollowUps ?? [];

    /// <summary>
    /// Up to four, the same list is returned; beyond that a new copy of the first four is returned.
    /// </summary>
    public IReadOnlyList<ExploreCardAction> VisibleFollowUps =>
        FollowUps.Count <= MaxVisibleFollowUps
            ? FollowUps
            : [.. FollowUps.Take(MaxVisibleFollowUps)];

    public int HiddenFollowUpCount =>
        Math.Max(0, FollowUps.Count - MaxVisibleFollowUps);

    /// <summary>
    /// For example, six follow-ups with noun "stages" give "+2 more stages", and five give "+1 more
    /// stage".
    /// </summary>
    public string FollowUpOverflowLabel =>
        HiddenFollowUpCount == 0
            ? string.Empty
            : $"+{HiddenFollowUpCount} more {(HiddenFollowUpCount == 1 ? Singular(FollowUpNoun) : FollowUpNoun)}";

    public const string WholeDraftScope = "Whole draft";
    public const string ShowFewerFollowUpsLabel = "Show fewer";

    /// <summary>
    /// A one-letter noun such as "s" is left whole rather than emptied.
    /// </summary>
    private static string Singular(string noun) =>
        noun.Length > 1 && noun.EndsWith('s') ? noun[..^1] : noun;
}
