/*
 * Immutable preview message with a nullable connector, optional source bounds and default-valued
 * color.
 */
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record ConnectionPreviewMsg(ConnectorSpec? Connector, Rect? SourceBounds = null, RgbaColor PreviewColor = default);
