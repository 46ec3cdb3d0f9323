/*
 * Immutable records for one viewer response to a timeline target: per-metric answers with optional
 * values, a comment and reading time.
 */
namespace Elvoro.Viewer.Contracts.Review;

public sealed record ViewerResponseTargetKey(
    Guid TimelineId,
    string TargetLevelKey,
    Guid TargetId);

public sealed record ViewerMetricAnswer(Guid MetricKeyId, double? Value);

public sealed record ViewerTargetResponse(
    ViewerResponseTargetKey Target,
    ViewerMetricAnswer[] MetricAnswers,
    string Comment,
    int ReadingTimeSeconds);
