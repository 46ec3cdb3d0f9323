/*
 * Holds two double constants for scene standing: a 0.25 weight and a 0.5 share.
 */
using System.Collections.Immutable;
using Elvoro.Core.Analytics.Reading;
using Elvoro.VisualCore.Analytics.Arcs;

namespace Elvoro.Core.Analytics.Standing;

public static class SceneStandingThresholds
{
    public const double ReactionWeight = 0.25;
    public const double UnscoredShare = 0.5;
}
