/*
 * Self-typed contract whose CloneDeep returns the implementing type; TSelf is invariant here.
 */
namespace Elvoro.Core.Support.Interfaces.BaseProperties;

public interface IDeepCloneable<TSelf> where TSelf : IDeepCloneable<TSelf>
{
    TSelf CloneDeep();
}
