/*
 * Immutable message with a nullable Id plus an optional connection Id defaulting to null.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record HoverMsg(Guid? Id, Guid? ConnectionId = null);
