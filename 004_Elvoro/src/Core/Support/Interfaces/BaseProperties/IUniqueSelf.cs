namespace Elvoro.Core.Support.Interfaces.BaseProperties;

/// <summary>
/// Self-typed form of <see cref="IUnique"/>: two instances are the same entity when their Ids
/// match.
/// </summary>
public interface IUnique<TSelf> : IUnique, IEquatable<TSelf>
    where TSelf : IUnique<TSelf>
{
}
