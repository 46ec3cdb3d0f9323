using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.Core.Geometry.Ranges
{
    /// <summary>
    /// Represents a zero-based, inclusive index interval [Start, End].
    /// Start is inclusive, End is inclusive.
    /// The number of indexes in the range is Length = End - Start + 1.
    /// </summary>
    public readonly struct InclusiveRange
    {
        /// <summary>
        /// Gets the zero-based inclusive start position of the range.
        /// </summary>
        public int Start { get; }
        /// <summary>
        /// End is an index inside the range, unlike HalfOpenRange.End, which points one past the
        /// last element.
        /// </summary>
        public int End { get; }
        /// <summary>
        /// The + 1 counts both ends, so [2, 4] has length 3; the constructor keeps Start &lt;= End,
        /// so the length is always at least 1 unless the subtraction overflows.
        /// </summary>
        public int Length => End - Start + 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="InclusiveRange"/> struct with the specified start and end
        /// positions.
        /// </summary>
        /// <param name="start">The zero-based inclusive start position.</param>
        /// <param name="end">The zero-based inclusive end position.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when the start position is greater than the end position.
        /// </exception>
        public InclusiveRange(int start, int end)
        {
            // Start equal to End is allowed and gives a one-element range, but no empty inclusive
            // range can be built.
            if (start > end)
                throw new ArgumentOutOfRangeException(nameof(start), "Start must be <= End.");
            // Neither bound is checked against zero, so negative indices are accepted as given.
            Start = start;
            End = end; 
        }

        /// <summary>
        /// Determines whether the specified index is contained within the range.
        /// </summary>
        /// <param name="index">The index to evaluate for containment.</param>
        /// <returns>true if the index is within the range; otherwise, false.</returns>
        public bool Contains(int index) => index >= Start && index <= End;

        /// <summary>
        /// Determines whether all items in the specified sequence are contained within this range.
        /// </summary>
        /// <param name="indices">
        /// A sequence of indices to evaluate for containment. Each element represents a point in the range to check.
        /// </param>
        /// <returns>
        /// <c>true</c> if every element in the sequence is within this range; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(IEnumerable<int> indices) => indices.All(this.Contains);

        /// <summary>
        /// Determines whether this range overlaps with the specified range.
        /// </summary>
        /// <param name="other">The range to evaluate for overlap.</param>
        /// <returns>
        /// <c>true</c> if this range and the specified range overlap; otherwise, <c>false</c>.
        /// </returns>
        public bool Overlaps(InclusiveRange other) => Start <= other.End && other.Start <= End;

        /// <summary>
        /// Determines whether this range has the same length as the specified range.
        /// </summary>
        /// <param name="other">The range to compare lengths with.</param>
        /// <returns>
        /// <c>true</c> if both ranges have the same length; otherwise, <c>false</c>.
        /// </returns>
        public bool EqualLength(InclusiveRange other) => Length == other.Length;

        /// <summary>
        /// Translates this inclusive range representation to a half-open range representation.
        /// The inclusive style uses zero-based indexing with both start and end indices being inclusive.
        /// The half-open style uses zero-based indexing with inclusive start and exclusive end.
        /// For example, in the range [0, 2] zero-based indexing gives indices 0, 1, 2
        /// In the range [0, 3) zero-based indexing gives indices 0, 1, 2
        /// </summary>
        /// <returns>
        /// A new <see cref="HalfOpenRange"/> instance representing [Start, End + 1).
        /// </returns>
        public HalfOpenRange ToHalfOpen() => new HalfOpenRange(Start, Length);

        /// <summary>
        /// Deconstructs the range object into its start and end position components.
        /// </summary>
        /// <remarks>This method enables use of pattern matching and tuple deconstruction syntax with range
        /// objects.</remarks>
        /// <param name="start">When this method returns, contains the zero-based index marking the beginning of the range.</param>
        /// <param name="end">When this method returns, contains the zero-based inclusive index marking the end of the range.</param>
        public void Deconstruct(out int start, out int end)
        {
            // Unlike HalfOpenRange, the second component is the inclusive end, not a count, so [2,
            // 4] deconstructs to 2 and 4.
            start = Start;
            end = End;         
        }

        /// <summary>
        /// Produces a human-readable representation in the form: [Start, End].
        /// Semantics:
        ///   • Start is inclusive
        ///   • End is inclusive
        /// Useful for debugging or logging.
        /// </summary>
        public override string ToString() => $"[{Start}, {End}]";
    }
}
