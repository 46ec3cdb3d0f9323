using System;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Workspace.Core
{
	/// <summary>
	/// A storyboard item projected for the composer: a <see cref="WorkspacePictureRole"/>,
	/// world-space <see cref="WorkspacePlacementGeometry"/>, and typed <see cref="ItemContentSpec"/> (action text,
	/// optional reason, or connection reason).
	/// </summary>
	/// <param name="Kind">How this item's presentation should be composed by the canvas picture builder.</param>
	/// <param name="Content">Typed content (e.g. action text, optional reason, or connection reason).</param>
	public readonly record struct WorkspaceItemVisual(
		Guid Id,
		WorkspacePictureRole Kind,
		WorkspacePlacementGeometry Geometry,
		ItemContentSpec Content,
		RgbaColor? Outline = null);

	/// <summary>
	/// A connection route decorated with the endpoint colors and reason text needed to draw
	/// event-to-action connectors. Combined with a computed path through <see cref="WithPath"/>
	/// it becomes a drawable <see cref="ConnectorSpec"/>.
	/// </summary>
	public record struct ConnectorRouteSpec(
		Guid ConnectionId,
		Guid FromId,
		Guid ToId,
		int TargetWorldX,
		int Index,
		int Count,
		RgbaColor FromColor,
		RgbaColor ToColor,
		string Reason,
		double ReasonCardCenterWorldX,
		// Shared/canonical connector routing fields.
		int TargetIndex = 0,
		int TargetCount = 1,
		int RouteIndex = 0,
		int RouteCount = 1,
		WorkspaceConnectorTargetEntry TargetEntry = WorkspaceConnectorTargetEntry.Auto,
		double TargetPortHalfSpan = 14
	)
	{
		/// <summary>
		/// Pairs this route with a computed path to produce a drawable connector. Every routing
		/// field is carried across unchanged, but ReasonCardCenterWorldX is not passed on, so the
		/// connector never sees it.
		/// </summary>
		internal ConnectorSpec WithPath(ConnectorPathSpec path)
		{
			// Rejects a null path up front, so every connector built here always holds a path.
			ArgumentNullException.ThrowIfNull(path);
			// Arguments are positional. Several neighbouring ones share a type (the int slot
			// fields, the two Guids, the two colours), so a swapped pair would still compile. Keep
			// this order in step with the ConnectorSpec constructor.
			return new ConnectorSpec(
				ConnectionId,
				FromId,
				ToId,
				TargetWorldX,
				Index,
				Count,
				FromColor,
				ToColor,
				Reason,
				path,
				TargetIndex,
				TargetCount,
				RouteIndex,
				RouteCount,
				TargetEntry,
				TargetPortHalfSpan);
		}
	}
}
