using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Views.Graphs
{
    /// <summary>
    /// A pause signal shared with the layout engine.
    /// </summary>
    internal sealed class GraphPauseSignal
    {
        /// <summary>
        /// Gets a value indicating whether pausing is requested.
        /// </summary>
        public bool Paused { get; private set; }

        /// <summary>
        /// Updates the signal.
        /// </summary>
        /// <param name="paused">Whether pausing is requested.</param>
        public void Update(bool paused)
        {
            this.Paused = paused;
        }
    }

    /// <summary>
    /// Live presentation mirrors of the node positions and label bounds.
    /// </summary>
    /// <remarks>
    /// <para>Contents are replaced in place, never the instance itself, so
    /// references to the instance stay valid across updates. Storage is
    /// only reallocated when the number of entries changes.</para>
    /// </remarks>
    internal sealed class GraphPositionMirror
    {
        /// <summary>
        /// Starts empty rather than null so Count and the lookups work before the first replace.
        /// </summary>
        private RectD[] _labelBounds = Array.Empty<RectD>();
        private PointD[] _positions = Array.Empty<PointD>();
        
        /// <summary>
        /// Gets the number of node positions the mirror holds.
        /// </summary>
        public int Count => this._positions.Length;

        /// <summary>
        /// Replaces the node positions with a new set, copying the
        /// contents of <paramref name="positions"/> into the internal
        /// storage without reallocating when the size is unchanged.
        /// </summary>
        /// <param name="positions">The new set of node positions.</param>
        public void ReplaceAll(IReadOnlyList<PointD> positions)
        {
            // Reallocates only when the count differs, so equal-sized frames reuse the array; a
            // shrink from 10 to 8 entries allocates a new 8-slot array and drops the old one.
            if (this._positions.Length != positions.Count)
            {
                this._positions = new PointD[positions.Count];
            }

            // Copies element by element into the existing array rather than keeping the caller's
            // list, so later changes to that list do not reach the mirror.
            for (int i = 0; i < positions.Count; i++)
            {
                this._positions[i] = positions[i];
            }
        }

        /// <summary>
        /// Replaces the initial label boxes with a new set, without
        /// reallocating when the size is unchanged.
        /// </summary>
        /// <param name="labelBounds">The new initial label boxes.</param>
        public void ReplaceLabelBounds(IReadOnlyList<RectD> labelBounds)
        {
            // Label bounds are sized independently of positions, so their count can differ from
            // Count; LabelBoundsOf checks its own length for that reason.
            if (this._labelBounds.Length != labelBounds.Count)
            {
                this._labelBounds = new RectD[labelBounds.Count];
            }

            for (int i = 0; i < labelBounds.Count; i++)
            {
                this._labelBounds[i] = labelBounds[i];
            }
        }

        /// <summary>
        /// Sets the live position of a single node in place. Out-of-range
        /// indices are ignored.
        /// </summary>
        /// <param name="index">The node index.</param>
        /// <param name="position">The new position.</param>
        public void SetLive(int index, PointD position)
        {
            // The uint cast folds the negative check into one compare: -1 becomes a huge unsigned
            // value and fails the bound, so negative and too-large indices are both ignored.
            if ((uint)index < (uint)this._positions.Length)
            {
                this._positions[index] = position;
            }
        }

        /// <summary>
        /// Returns the live position at the given index.
        /// </summary>
        /// <param name="index">The node index.</param>
        /// <returns>The position, or the default if out of range.</returns>
        public PointD PositionOf(int index)
        {
            // Same unsigned compare as SetLive; a negative or past-end index, including any index
            // while the mirror is empty, returns the default point instead of throwing.
            if ((uint)index >= (uint)this._positions.Length)
            {
                return default;
            }

            return this._positions[index];
        }

        /// <summary>
        /// Returns the initial label box at the given index.
        /// </summary>
        /// <param name="index">The node index.</param>
        /// <returns>The label bounds, or the default if out of range.</returns>
        public RectD LabelBoundsOf(int index)
        {
            if ((uint)index >= (uint)this._labelBounds.Length)
            {
                return default;
            }

            return this._labelBounds[index];
        }
    }
}
