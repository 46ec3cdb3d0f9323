/*
 * Holds one graph node's id, position, velocity, mass, collision box, group and anchor. Because
 * this is a struct with public fields, any copy taken from a collection must be written back.
 */
using System;

namespace Elvoro.VisualCore.Graph;

public struct GraphNode
{
    public Guid Id;
    public double X;
    public double Y;
    public double VelocityX;
    public double VelocityY;
    public double Mass;
    public double Radius;
    public double CollisionHalfWidth;
    public double CollisionHalfHeight;
    public double CollisionCenterOffsetY;
    public double Weight;
    public int Group;
    public double AnchorX;
    public double AnchorY;
}
