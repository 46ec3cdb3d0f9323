/*
 * Joins cloning, spatial and length contracts; WithStart returns a TSelf with a new start.
 */
namespace Elvoro.Core.Support.Interfaces.BaseProperties;

public interface IMoveable<TSelf> : ICloneable<TSelf>, ISpatial, ILength where TSelf : IMoveable<TSelf>, ICloneable<TSelf>
{
    TSelf WithStart(int newStart);
}
