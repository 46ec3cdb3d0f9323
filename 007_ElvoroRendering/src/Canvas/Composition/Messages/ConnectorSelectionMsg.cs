/*
 * Immutable record message whose only payload is a nullable connection Guid.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record ConnectorSelectionMsg(Guid? ConnectionId);
