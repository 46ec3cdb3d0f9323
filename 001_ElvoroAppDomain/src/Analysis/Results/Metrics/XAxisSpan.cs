using System;

namespace Elvoro.AppDomain.Analysis.Results.Metrics;

/// <summary>
/// A region along the X-Axis associated with a tag value, used to shade or highlight portions of a chart.
/// </summary>
/// <param name="Label">The tag value label associated with this region.</param>
/// <param name="StartIndex">The start position of this region along the <see cref="XAxisKind.Position"/> X-Axis.</param>
/// <param name="EndIndex">The end position of this region along the <see cref="XAxisKind.Position"/> X-Axis.</param>
/// <param name="Depth">The nesting depth for this region. Higher values indicate regions nested within other regions.</param>
public sealed record XAxisSpan(string Label, double StartIndex, double EndIndex, int Depth);
