/*
 * Holds the immutable collections that analytics works from, grouping tag, moment and scene data
 * with id lists, ignored coverage keys and axis layer names in one record.
 */
using System;
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics;

public sealed record AnalyticsFacts(
    ImmutableArray<AnalyticsTagProfile> TagProfiles,
    ImmutableArray<AnalyticsMoment> Moments,
    ImmutableArray<AnalyticsSceneMarker> SceneMarkers,
    ImmutableArray<Guid> ExpectedCompleteMetricIds,
    ImmutableArray<Guid> ChronologySceneIds,
    ImmutableArray<string> CoverageIgnoredKeys,
    ImmutableArray<string> AxisLayerNames);
