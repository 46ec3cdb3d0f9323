/*
 * Per-scene facts; ReferencedNoteIds may stay a default array, since the dataset does not
 * normalize it.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics;

public sealed record AnalyticsSceneFacts(
    Guid SceneId,
    string Title,
    bool OnScreen,
    ImmutableArray<AnalyticsMetricValue> Metrics,
    string ManuscriptText,
    bool IsDraftSourced,
    Guid? PovTagId = null,
    ImmutableArray<Guid> ReferencedNoteIds = default,
    string Summary = "");
