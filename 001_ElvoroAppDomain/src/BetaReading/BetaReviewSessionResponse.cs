using System;
using System.Collections.Generic;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// Response candidate owned by the application shell.
/// </summary>
public sealed record BetaReviewSessionResponse(
    Guid TimelineId,
    string TargetLevelKey,
    Guid TargetId,
    string Comment,
    IReadOnlyList<MetricScore> MetricScores,
    int ReadingTimeSeconds);
