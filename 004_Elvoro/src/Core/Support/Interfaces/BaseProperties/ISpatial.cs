/*
 * Gives any type with a Start and a Length a set of default members that build a HalfOpenRange and
 * hand end, containment and overlap queries to it.
 */
using Elvoro.Core.Geometry.Ranges;

namespace Elvoro.Core.Support.Interfaces.BaseProperties;

public interface ISpatial : ILength
{
    public int Start { get; }
    /// <summary>
    /// The range is rebuilt on each access, and these defaults can only be reached through an
    /// ISpatial reference.
    /// </summary>
    public HalfOpenRange Range => new(Start, Length);
    public int End => Range.End;

    public bool Contains(int index) => Range.Contains(index);

    public bool Overlaps(HalfOpenRange otherRange) => Range.Overlaps(otherRange);
    public bool Overlaps(ISpatial other) => Range.Overlaps(other.Range);

    public bool EqualLength(ISpatial other) => Length == other.Length;
}
