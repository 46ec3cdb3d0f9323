using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Engines;

namespace Elvoro.Core.Support.Interfaces.Collections.Contiguous;

/// <summary>
/// Implementers supply only Spaces. Every query here is a default method built on that list.
/// </summary>
public interface ISpaceHolder
{
    IReadOnlyList<HalfOpenRange> Spaces { get; }

    /// <summary>
    /// Passes each space's Start as its sort key for the lookup.
    /// </summary>
    bool IndexIntersectsSpace(int index)
        => SpatialEngine<HalfOpenRange>.IndexIntersectsRange(Spaces, s => s.Start, index);

    /// <summary>
    /// Returns false for an empty sequence.
    /// </summary>
    bool SpaceCrossesSpace(IEnumerable<HalfOpenRange> spaces)
        => spaces.Any(SpaceCrossesSpace);

    bool SpaceCrossesSpace(HalfOpenRange range)
        => SpatialEngine<HalfOpenRange>.SpaceCrossesSpace(range, Spaces);

    /// <summary>
    /// Whether <paramref name="range"/> is composed of whole spaces only.
    /// </summary>
    bool RangeCoversWholeSpaces(HalfOpenRange range)
        => SpatialEngine<HalfOpenRange>.RangeContainsOnlyWholeItems(Spaces, r => r.Start, range);

    /// <summary>
    /// Whether <paramref name="range"/> lies entirely inside exactly one space.
    /// </summary>
    bool IsFullyCoveredByOwnedSpace(HalfOpenRange range)
        => SpatialEngine<HalfOpenRange>.RangeFullyCoveredByExactlyOneSpace(range, Spaces);
}
