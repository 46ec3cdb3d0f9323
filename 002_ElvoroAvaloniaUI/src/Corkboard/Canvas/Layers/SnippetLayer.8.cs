using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

/// <summary>
/// Snippets, their handles/selection chrome, axis-snap guides, and the fixed
/// connection lines — one more layer in the engine's z-order.
/// </summary>
internal sealed partial class SnippetLayer : CanvasLayer
{
	/// <summary>
	/// A resize-snap candidate: the neighbour whose size is matched, and on which axes.
	/// </summary>
	private readonly partial struct ResizeSizeSnap : IEquatable<ResizeSizeSnap>
	{
		public override string ToString()
			=> $"ResizeSizeSnap {{ Neighbor = {Neighbor}, MatchWidth = {MatchWidth}, MatchHeight = {MatchHeight} }}";

		public static bool operator !=(ResizeSizeSnap left, ResizeSizeSnap right) => !(left == right);

		public static bool operator ==(ResizeSizeSnap left, ResizeSizeSnap right) => left.Equals(right);

		/// <summary>
		/// Combines all three fields that Equals compares, so equal snaps always hash alike; the
		/// neighbour's hash comes from its own equality.
		/// </summary>
		public override int GetHashCode()
		{
			// Multiplying by a large constant overflows by design; unchecked keeps it wrapping
			// instead of throwing.
			unchecked
			{
				var hash = EqualityComparer<CorkboardItem>.Default.GetHashCode(Neighbor);
				hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(MatchWidth);
				hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(MatchHeight);
				return hash;
			}
		}

		public override bool Equals(object? obj) => obj is ResizeSizeSnap other && Equals(other);

		/// <summary>
		/// The neighbour compares through its default comparer, so two snaps match only when that
		/// comparer treats the items as equal and both axis flags agree.
		/// </summary>
		public bool Equals(ResizeSizeSnap other)
			=> EqualityComparer<CorkboardItem>.Default.Equals(Neighbor, other.Neighbor)
			   && MatchWidth == other.MatchWidth
			   && MatchHeight == other.MatchHeight;

		/// <summary>
		/// Allows "var (neighbor, w, h) = snap" when applying a chosen candidate.
		/// </summary>
		public void Deconstruct(out CorkboardItem neighbor, out bool matchWidth, out bool matchHeight)
		{
			neighbor = Neighbor;
			matchWidth = MatchWidth;
			matchHeight = MatchHeight;
		}
	}

	/// <summary>How a snap line relates to the snapped snippet along its axis.</summary>
	private enum MoveSnapKind { Start, Middle, End }
}
