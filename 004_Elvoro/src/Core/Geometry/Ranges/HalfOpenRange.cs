using System;
using System.Collections.Generic;
using System.Linq;

using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Geometry.Ranges
{
    /// <summary>
    /// Represents a half-open, zero-based index interval [Start, End).
    /// Start is inclusive, End is exclusive.
    /// The number of indexes in the range is Length = End - Start.
    /// </summary>
    public readonly struct HalfOpenRange : IEquatable<HalfOpenRange>, ILength
    {
        /// <summary>
        /// Gets the position of an element that is included in the half-open range.
        /// </summary>
        public int Start { get; }

        /// <summary>
        /// Gets the number of elements in the half-open range.
        /// </summary>
        public int Length { get; }

        /// <summary>
        /// Gets the index immediately after the last element in the half-open range.
        /// </summary>
        public int End => Start + Length;   // exclusive end

        /// <summary>
        /// Initializes a new instance of the <see cref="HalfOpenRange"/> struct.
        /// </summary>
        /// <param name="start">The position of an element that is included in the half-open range.</param>
        /// <param name="length">The number of elements in the half-open range.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when the requested length is negative.
        /// </exception>
        public HalfOpenRange(int start, int length)
        {
            // A length of zero is accepted, so an empty range such as [5, 5) can be built, while
            // negative lengths are rejected here so End is never below Start.
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0.");

            // Start is not checked against zero, so a negative start is stored as given, and End =
            // Start + Length can overflow for values near int.MaxValue.
            Start = start;
            // Length is stored rather than End, so a range and its shifted copy keep the same
            // length, and equality compares Start and Length.
            Length = length;
        }

        /// <summary>
        /// Gets a value indicating whether the range contains no elements.
        /// </summary>
        public bool IsEmpty => Length == 0;

        /// <summary>
        /// Determines whether the specified position is contained within this range.
        /// </summary>
        /// <param name="index">The position of an element to locate in this range.</param>
        /// <returns>
        /// <c>true</c> if the position is in the range; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(int index) => index >= Start && index < End;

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
        /// Determines whether the specified range is entirely contained within this range.
        /// </summary>
        /// <param name="other">The range to evaluate for containment.</param>
        /// <returns>
        /// <c>true</c> if the specified range lies entirely within this range; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(HalfOpenRange other) => other.Start >= Start && other.End <= End;

        /// <summary>
        /// Determines whether all items in the specified sequence are contained within this range.
        /// </summary>
        /// <param name="others">
        /// A sequence of ranges to evaluate for containment within this range.
        /// </param>
        /// <returns>
        /// <c>true</c> if every item in the sequence is contained within this range; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(IEnumerable<HalfOpenRange> others)
            => others.All(this.Contains);

        /// <summary>
        /// Determines whether this range overlaps with the specified range.
        /// </summary>
        /// <param name="other">The range to evaluate for overlap.</param>
        /// <returns>
        /// <c>true</c> if this range and the specified range overlap; otherwise, <c>false</c>.
        /// </returns>
        public bool Overlaps(HalfOpenRange other) => Start < other.End && other.Start < End;

        /// <summary>
        /// Determines whether this range has the same length as the specified range.
        /// </summary>
        /// <param name="other">The range to compare lengths with.</param>
        /// <returns>
        /// <c>true</c> if both ranges have the same length; otherwise, <c>false</c>.
        /// </returns>
        public bool EqualLength(HalfOpenRange other) => Length == other.Length;

        /// <summary>
        /// Creates a new instance of the <see cref="HalfOpenRange"/> struct by shifting the current range's starting
        /// position by the specified delta.
        /// Useful in scenarios where you need to maintain range length while adjusting its start
        /// position (e.g., ensuring target ranges remain valid after repositioning).
        /// </summary>
        /// <param name="delta">The amount by which the starting position of this range is shifted. Positive values shift the range to the
        /// right; negative values shift it to the left.</param>
        /// <returns>A new <see cref="HalfOpenRange"/> instance with a shifted starting position by the specified delta.
        /// The range length remains unchanged.</returns>
        public HalfOpenRange Shift(int delta) => new HalfOpenRange(Start + delta, Length);     // length unchanged

        /// <summary>
        /// Translates this non-empty range representation to an inclusive range representation.
        /// The half-open style uses zero-based indexing with inclusive start and exclusive end.
        /// The inclusive style uses zero-based indexing with both start and end indices being inclusive.
        /// For example, in the range [0, 3) zero-based indexing gives indices 0, 1, 2
        /// In the range [0, 2] zero-based indexing gives indices 0, 1, 2
        /// </summary>
        /// <returns>
        /// An inclusive range that covers the same set of indices as this range.
        /// </returns>
        /// <exception cref="InvalidObjectCreation">
        /// Thrown when attempting to convert an empty range to an inclusive range.
        /// </exception>
        public InclusiveRange ToInclusive()
        {
            // An empty range has no last index, so End - 1 would fall below Start and the
            // InclusiveRange constructor would reject it; this check fails first with a clearer
            // exception.
            if (IsEmpty)
                throw new InvalidObjectCreation("Cannot convert an empty half-open range to an inclusive range.");

            // The exclusive end becomes an inclusive end one lower, so [2, 5) becomes [2, 4],
            // covering indices 2, 3 and 4.
            return new InclusiveRange(Start, End - 1);
        }

        /// <summary>
        /// Deconstructs the current range into its start and count components for easier access.
        /// </summary>
        /// <param name="start">When this method returns, contains the zero-based position where the range begins.</param>
        /// <param name="count">When this method returns, contains the number of items that make up the range.</param>
        public void Deconstruct(out int start, out int count) {
            // The second component is the count, not the end, so "var (s, n) = range" on [2, 5)
            // gives s = 2 and n = 3.
            start = Start;
            count = Length;
        }

        /// <summary>
        /// Produces a human-readable representation in the form: [Start, End).
        /// Semantics:
        ///   • Start is inclusive
        ///   • End is exclusive
        /// Useful for debugging or logging.
        /// </summary>
        public override string ToString() => $"[{Start}, {End})";

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns><see langword="true"/> if the current object is equal to the other parameter; otherwise, <see
        /// langword="false"/>.</returns>
        public bool Equals(HalfOpenRange other) => this.Start == other.Start && this.Length == other.Length;

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object. Can be null.</param>
        /// <returns><see langword="true"/> if the specified object is a <see cref="HalfOpenRange"/> and is equal to the current object; otherwise, <see langword="false"/>.</returns>
        public override bool Equals(object? obj) => obj is HalfOpenRange other && Equals(other);

        /// <summary>
        /// Returns a hash code for this instance, computed from the Start and Length values.
        /// </summary>
        /// <returns>An integer hash code.</returns>
        public override int GetHashCode() => HashCode.Combine(Start, Length);

        /// <summary>
        /// Equality is by value, so two ranges are equal exactly when Start and Length both match;
        /// for empty ranges, [3, 3) and [4, 4) are therefore not equal.
        /// </summary>
        public static bool operator ==(HalfOpenRange left, HalfOpenRange right) => left.Equals(right);

        /// <summary>
        /// Defined through == so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(HalfOpenRange left, HalfOpenRange right) => !(left == right);
    }
}
