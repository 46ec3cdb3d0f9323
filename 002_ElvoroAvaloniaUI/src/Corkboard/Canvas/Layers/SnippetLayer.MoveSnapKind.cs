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
	/// <summary>How a snap line relates to the snapped snippet along its axis.</summary>
	private enum MoveSnapKind { Start, Middle, End }
}
