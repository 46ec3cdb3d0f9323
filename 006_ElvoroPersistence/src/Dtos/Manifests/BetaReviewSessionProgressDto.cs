/*
 * Init-only progress point holding a timeline id, a scene id and a target level key.
 */
using System;

namespace Elvoro.Persistence.Dtos.Manifests;

public sealed class BetaReviewSessionProgressDto
{
    public Guid TimelineId { get; init; }
    public Guid SceneId { get; init; }
    public string TargetLevelKey { get; init; } = string.Empty;
}
