/*
 * Self-typed contract whose CloneShallow returns the implementing type, not object.
 */
namespace Elvoro.Core.Support.Interfaces.BaseProperties;

public interface ICloneable<out TSelf> where TSelf : ICloneable<TSelf>
{
    TSelf CloneShallow();
}
