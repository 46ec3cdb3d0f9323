/*
 * Declares immutable record structs that hold facts about threads, route endings, draft shapes and
 * metric turns, and compare by value. Their trailing parameters have defaults, so callers can
 * leave out comparison, layer or previous-scene details.
 */
using System;

namespace Elvoro.VisualCore.Analytics.Explore;

public readonly record struct ExploreThreadFact(
    Guid ThreadTagId,
    string Name,
    int FirstSection,
    int LastSection,
    int Span,
    Guid ActiveRouteId = default,
    string ActiveRouteLabel = "",
    Guid ComparedRouteId = default,
    string ComparedRouteLabel = "",
    int PayoffDifference = 0,
    int AppearanceDifference = 0);

public readonly record struct ExploreEndingDifferenceFact(
    Guid ActiveRouteId,
    Guid ComparedRouteId,
    string ComparedLabel,
    EndingDifferenceCounts Differences,
    string ActiveLabel = "");

public readonly record struct ExploreDraftShapeFact(
    Guid? FolderId,
    string Label,
    int SceneCount,
    int WordCount,
    int DraftedSceneCount,
    int AggregationDepth = 0,
    string LayerLabel = "",
    bool HasAuthoredLayerName = false);

/// <summary>
/// PreviousSceneIndex defaults to -1, not 0, so an unset previous scene stays distinct from a real
/// index 0.
/// </summary>
public readonly record struct ExploreMetricTurnFact(
    Guid MetricKeyId,
    string MetricName,
    int SceneIndex,
    string SceneTitle,
    double Change,
    int PreviousSceneIndex = -1,
    string PreviousSceneTitle = "",
    int ValueCount = 0);
