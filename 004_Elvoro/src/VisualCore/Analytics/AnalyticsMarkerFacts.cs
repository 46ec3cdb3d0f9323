/*
 * Declares immutable records for marker, world link, note, mention and destination data, each
 * compared member by member through compiler-generated record equality.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics;

public sealed record AnalyticsMarkerFacts(
    Guid MarkerId,
    string Name,
    string ColorHex,
    string? IconGlyph = null,
    string? IconWeight = null,
    string? IconTintColorHex = null,
    Guid? IconAssetId = null);

public sealed record AnalyticsWorldLinkFacts(
    Guid SourceTagId,
    Guid TargetTagId,
    Guid TraitKeyId,
    string Label);

/// <summary>
/// Mentions compares by its underlying array reference, so two notes with equal mention elements in
/// separate arrays are unequal.
/// </summary>
public sealed record AnalyticsNoteFacts(
    Guid NoteId,
    string Title,
    string Text,
    ImmutableArray<AnalyticsNoteMention> Mentions);

public sealed record AnalyticsNoteMention(
    Guid SourceId,
    Guid TagId,
    int Start,
    int Length);

/// <summary>
/// As a readonly record struct, a destination is copied by value, and SubTabIndex may be null to
/// leave the sub-tab unspecified.
/// </summary>
public readonly record struct AnalyticsDestination(
    int SectionIndex,
    int? SubTabIndex,
    string Display);
