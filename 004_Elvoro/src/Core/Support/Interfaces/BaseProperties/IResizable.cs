namespace Elvoro.Core.Support.Interfaces.BaseProperties;

/// <summary>
/// Capability for a type whose storage extent can be resized.
/// </summary>
public interface IResizable<out TSelf> : ILength, ICloneable<TSelf> where TSelf : IResizable<TSelf>, ICloneable<TSelf>
{
    /// <summary>
    /// Call AllowSize before WithLength to check the new length.
    /// </summary>
    TSelf WithLength(int newLength);
    bool AllowSize(int newLength);
}
