namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Parameters controlling the force-directed layout simulation.
/// </summary>
public readonly record struct GraphSimSettings(
    double SpringStiffness,
    double SpringRestLength,
    double RepulsionConstant,
    double DampingFactor,
    double SettleVelocityThreshold,
    double BoundsWidth,
    double BoundsHeight,
    double MaxNodeVelocity,
    double ClusterCohesion = 0,
    double CollisionStrength = 0,
    double CollisionPadding = 0);
