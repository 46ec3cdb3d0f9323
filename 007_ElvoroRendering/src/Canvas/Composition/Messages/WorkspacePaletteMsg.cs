/*
 * Immutable record message whose sole payload is a workspace palette snapshot.
 */
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record WorkspacePaletteMsg(WorkspacePaletteSnapshot Snapshot);
