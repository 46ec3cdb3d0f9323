using System;
using System.Collections.Generic;
using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.Text.Editor;

/// <summary>
/// How the editor tells its <see cref="SpanTrackingDocument"/> what the domain thinks is live
/// right now. Two single-method delegates so the editor doesn't have to carry the whole
/// <c>SceneTextDocument</c> — it only needs the read side (for reconciliation) and the set-id
/// membership test (so edits can never ghost into a different aggregate).
/// </summary>
/// <remarks>
/// The domain set is authoritative: a span tapped while "away" must end up dead
/// (<see cref="DomainHasId"/> goes false), and an id the domain has no opinion about must stay
/// <b>untouched</b> — locally live or locally dead — so scene open can seed without killing
/// the checkpointed baseline. Null fields are permitted to mean "no source": the editor then
/// runs purely on local signals and never reconciles.
/// </remarks>
internal readonly record struct SpanTrackBinding(
    Func<IReadOnlyList<LiveSpan>>? Read,
    Func<Guid, bool>?              DomainHasId);
