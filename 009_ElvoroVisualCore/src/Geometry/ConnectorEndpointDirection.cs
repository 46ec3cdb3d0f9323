namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// The cardinal direction in which a connector leaves its node at an endpoint: sources leave
/// rightwards, targets are entered from the left or from above.
/// </summary>
public enum ConnectorEndpointDirection
{
    Left,
    Right,
    Up
}
