/*
 * Holds fixed identifiers for the built-in narrative markers, tag types and metrics, and answers
 * whether a given id is one of them. Each id is parsed once when the type initializes. Three
 * frozen sets group the ids for fast read-only lookup. The IsSeeded methods are plain membership
 * tests on those sets, so an id counts as seeded only if it is listed in the matching set.
 */
namespace Elvoro.VisualCore.Analytics;

using System.Collections.Frozen;

public static class AnalyticsSeededDefinitionIds
{
    /// <summary>
    /// Marker ids: each one must also be listed in MarkerIds below, or IsSeededMarker will report
    /// it as not seeded.
    /// </summary>
    public static readonly Guid SetupMarker = Guid.Parse("00000005-0000-0000-0000-000000000001");
    public static readonly Guid ConflictMarker = Guid.Parse("00000005-0000-0000-0000-000000000002");
    public static readonly Guid TurnMarker = Guid.Parse("00000005-0000-0000-0000-000000000003");
    public static readonly Guid RevealMarker = Guid.Parse("00000005-0000-0000-0000-000000000004");
    public static readonly Guid ReactionMarker = Guid.Parse("00000005-0000-0000-0000-000000000005");
    public static readonly Guid TransitionMarker = Guid.Parse("00000005-0000-0000-0000-000000000006");
    public static readonly Guid IncitingIncidentMarker = Guid.Parse("00000005-0000-0000-0000-000000000007");
    public static readonly Guid MidpointMarker = Guid.Parse("00000005-0000-0000-0000-000000000008");
    public static readonly Guid ClimaxMarker = Guid.Parse("00000005-0000-0000-0000-000000000009");
    public static readonly Guid ResolutionMarker = Guid.Parse("00000005-0000-0000-0000-000000000010");

    /// <summary>
    /// Tag type ids: adding one here without also listing it in TagTypeIds leaves IsSeededTagType
    /// false for it.
    /// </summary>
    public static readonly Guid ItemTagType = Guid.Parse("a0000001-0000-0000-0000-000000000000");
    public static readonly Guid CharacterTagType = Guid.Parse("a0000002-0000-0000-0000-000000000000");
    public static readonly Guid LocationTagType = Guid.Parse("a0000003-0000-0000-0000-000000000000");
    public static readonly Guid MagicTagType = Guid.Parse("a0000004-0000-0000-0000-000000000000");
    public static readonly Guid OrganizationTagType = Guid.Parse("a0000005-0000-0000-0000-000000000000");
    public static readonly Guid ThreadTagType = Guid.Parse("a0000006-0000-0000-0000-000000000000");

    /// <summary>
    /// Static fields initialize in textual order, so these sets can use the fields declared above.
    /// The metric set takes its members from AnalyticsBuiltInMetricIds.
    /// </summary>
    public static readonly FrozenSet<Guid> MetricIds = new[]
    {
        AnalyticsBuiltInMetricIds.Tension,
        AnalyticsBuiltInMetricIds.Engagement,
        AnalyticsBuiltInMetricIds.Clarity,
        AnalyticsBuiltInMetricIds.Pacing,
    }.ToFrozenSet();

    public static readonly FrozenSet<Guid> MarkerIds = new[]
    {
        SetupMarker,
        ConflictMarker,
        TurnMarker,
        RevealMarker,
        ReactionMarker,
        TransitionMarker,
        IncitingIncidentMarker,
        MidpointMarker,
        ClimaxMarker,
        ResolutionMarker,
    }.ToFrozenSet();

    public static readonly FrozenSet<Guid> TagTypeIds = new[]
    {
        ItemTagType,
        CharacterTagType,
        LocationTagType,
        MagicTagType,
        OrganizationTagType,
        ThreadTagType,
    }.ToFrozenSet();

    /// <summary>
    /// Each check is an exact value match, so Guid.Empty or any unlisted id returns false.
    /// </summary>
    public static bool IsSeededMetric(Guid metricKeyId) => MetricIds.Contains(metricKeyId);
    public static bool IsSeededMarker(Guid markerId) => MarkerIds.Contains(markerId);
    public static bool IsSeededTagType(Guid tagTypeId) => TagTypeIds.Contains(tagTypeId);
}
