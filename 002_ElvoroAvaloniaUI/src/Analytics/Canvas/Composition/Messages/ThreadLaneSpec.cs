using System.Diagnostics.CodeAnalysis;

using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// One Gantt timeline lane (one row model output): an outlined chip of the model color
/// holding the resolved model label. The optional warning badge dot renders in
/// <see cref="WarningBadgeColor"/> over the chip's top right corner; lanes that never
/// set it stay unbadged.
/// </summary>
/// <param name="Label">Resolved model name (ModelRef resolved by the host).</param>
/// <param name="Color">Fill color; also drives the outline.</param>
/// <param name="WarningBadgeColor">Resolved <c>warningChipRed</c> when the output has a warning signal, else null (no badge).</param>
[SuppressMessage(
    "Design",
    "MA0048:File name must match type name",
    Justification = "Co-located primitive contract companion of LineBatchMsg.cs (the per-packet set is repo convention).")]
public readonly record struct ThreadLaneSpec(string Label, RgbaColor Color, RgbaColor? WarningBadgeColor = null);
