/*
 * Declares result records for tag analysis: per-tag frequency totals with a normalized weight, and
 * a scene-by-tag grid of beat counts with its maximum.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Frequency;

public sealed record TagFrequency(
    AnalyticsTagFacts Tag,
    int SceneCount,
    int OnScreenSceneCount,
    int BeatCount,
    double NormalizedWeight);

public sealed record TagPresenceRow(AnalyticsTagFacts Tag, ImmutableArray<int> BeatCounts);
public sealed record TagPresenceGrid(ImmutableArray<AnalyticsSceneFacts> Scenes, ImmutableArray<TagPresenceRow> Rows, int MaxBeatCount);
