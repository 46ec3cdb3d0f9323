/*
 * Copies each metric x-axis span into a chart span spec in the same order, carrying label, start
 * index, end index and depth across unchanged.
 */
using System.Collections.Generic;

using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

namespace Elvoro.AvaloniaUI.Analytics.Controls.Arcs
{
  /// <summary>
  /// Projects metric-provided x-axis spans into the chart layer's span specs.
  /// </summary>
  internal static class LineXAxisSpanSpecs
  {
    public static IReadOnlyList<LineXAxisSpanSpec>? From(IReadOnlyList<XAxisSpan>? spans)
    {
      // Null and empty input both return null rather than an empty array, so callers need only a
      // null check to skip drawing spans.
      if (spans is null || spans.Count == 0) { return null; }
      LineXAxisSpanSpec[] result = new LineXAxisSpanSpec[spans.Count];
      for (int index = 0; index < spans.Count; index++)
      {
        XAxisSpan span = spans[index];
        result[index] = new LineXAxisSpanSpec(span.Label, span.StartIndex, span.EndIndex, span.Depth);
      }
      return result;
    }
  }
}
