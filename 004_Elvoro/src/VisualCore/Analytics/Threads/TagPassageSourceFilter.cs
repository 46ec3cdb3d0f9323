/*
 * Decides whether a source kind and a solo-or-relationship flag pass a set of include switches.
 */
namespace Elvoro.VisualCore.Analytics.Threads;

/// <summary>Which source kinds and cardinalities to include.</summary>
public readonly record struct TagPassageSourceFilter(
    bool IncludeManuscript,
    bool IncludeBeat,
    bool IncludeShift,
    bool IncludeNotes,
    bool IncludeSolo,
    bool IncludeRelationship)
{
    /// <summary>
    /// Every switch is on, so Matches returns true for any of the four handled source kinds.
    /// </summary>
    public static TagPassageSourceFilter All { get; } = new(true, true, true, true, true, true);

    /// <summary>
    /// Both tests must pass. For example, a PlanBeat relationship with IncludeBeat true but
    /// IncludeRelationship false is rejected. Any other source kind throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public bool Matches(AnalyticsSourceKind sourceKind, bool isRelationship)
    {
        var sourceKindIncluded = sourceKind switch
        {
            AnalyticsSourceKind.DraftAnnotation => IncludeManuscript,
            AnalyticsSourceKind.PlanBeat => IncludeBeat,
            AnalyticsSourceKind.PlanShift => IncludeShift,
            AnalyticsSourceKind.NoteAnnotation => IncludeNotes,
            _ => throw new ArgumentOutOfRangeException(
                nameof(sourceKind),
                sourceKind,
                "Unknown Analytics source kind.")
        };

        var cardinalityIncluded = isRelationship ? IncludeRelationship : IncludeSolo;

        return sourceKindIncluded && cardinalityIncluded;
    }
}
