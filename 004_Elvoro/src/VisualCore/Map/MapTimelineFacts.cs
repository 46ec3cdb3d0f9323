/*
 * Bundles a map's timeline facts into one immutable record, with one array for each kind of fact.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Map;

/// <summary>
/// Generated record equality compares each ImmutableArray by its underlying array reference, so two
/// records with equal contents can still be unequal.
/// </summary>
public sealed record MapTimelineFacts(
    ImmutableArray<MapFocusFact> Focuses,
    ImmutableArray<MapTagFact> Tags,
    ImmutableArray<MapSceneFact> Scenes,
    ImmutableArray<MapTimestampFact> Timestamps,
    ImmutableArray<MapLocationPointFact> LocationPoints,
    ImmutableArray<MapConnectorFact> Connectors);
