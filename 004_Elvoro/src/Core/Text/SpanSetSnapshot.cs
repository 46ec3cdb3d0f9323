using System.Collections.Generic;

namespace Elvoro.Core.Text;

/// <summary>
/// A saved copy of a span set, enough to rebuild it later.
/// </summary>
public sealed record SpanSetSnapshot(IReadOnlyList<LiveSpan> Spans);
