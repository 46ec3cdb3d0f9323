/*
 * Immutable record holding one marker's value in one scene, with low, flat and weak flags and a
 * message.
 */
using System;

namespace Elvoro.VisualCore.Analytics.Metrics;

public sealed record MarkerDiagnostic(
    AnalyticsMarkerFacts Marker,
    Guid SceneId,
    int SceneIndex,
    double? Value,
    bool IsLow,
    bool IsFlat,
    bool IsWeak,
    string Message);
