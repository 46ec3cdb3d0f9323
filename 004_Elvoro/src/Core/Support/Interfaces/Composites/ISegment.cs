using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Support.Interfaces.Composites;

/// <summary>
/// An item of a segment track: it owns its start and length, and moving it gives a new instance
/// with the same Id.
/// </summary>
public interface ISegment<TSelf> : IUnique, IMoveable<TSelf>
    where TSelf : ISegment<TSelf>
{
}
