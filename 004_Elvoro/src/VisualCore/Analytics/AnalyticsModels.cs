/*
 * Immutable records describing story tags with their starting relationship values, and per-scene
 * moments carrying presences, signed values, roles and relations.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics;

public sealed record AnalyticsTagProfile(
    Guid TagId,
    bool IsCharacter,
    int StoryStartValue,
    ImmutableArray<AnalyticsRelationshipSeed> RelationshipSeeds);

public sealed record AnalyticsRelationshipSeed(
    Guid TargetTagId,
    int Value);

public sealed record AnalyticsMoment(
    Guid SceneId,
    AnalyticsInputLayer Layer,
    int Ordinal,
    string Label,
    string FullLabel,
    ImmutableArray<AnalyticsPresence> Presences,
    ImmutableArray<AnalyticsSignedValue> SignedValues,
    ImmutableArray<AnalyticsRole> Roles,
    ImmutableArray<AnalyticsRelation> Relations);

/// <summary>
/// Comment defaults to an empty string, so a presence built without one still has a non-null
/// comment.
/// </summary>
public sealed record AnalyticsPresence(
    AnalyticsSourceKind SourceKind,
    Guid SourceId,
    Guid TagId,
    int Start,
    int Length,
    string Comment = "");

/// <summary>
/// TargetTagId is nullable, so a signed value may name no target tag.
/// </summary>
public sealed record AnalyticsSignedValue(
    Guid SourceId,
    Guid TagId,
    Guid? TargetTagId,
    int Valence,
    int Magnitude);
