/*
 * Immutable result of CalculateSigned: tag pair, net valence, scene count, sources.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Arcs;

public sealed record SignedRelationship(
    AnalyticsTagFacts From,
    AnalyticsTagFacts To,
    int NetValence,
    int SceneCount,
    ImmutableArray<AnalyticsSourceReference> Sources);
