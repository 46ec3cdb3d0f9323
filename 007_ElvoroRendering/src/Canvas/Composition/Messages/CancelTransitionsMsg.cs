using System;
using System.Collections.Generic;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>Cancels the transitions of the given items.</summary>
/// <param name="Ids">Item ids whose transitions should be cancelled.</param>
/// <param name="Mode">How the cancelled transitions are resolved.</param>
public sealed record CancelTransitionsMsg(IReadOnlyList<Guid> Ids, SnapMode Mode);
