using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Text.Rendering;

/// <summary>
/// How one paragraph of prose is laid out: its alignment and the indent of its first line, in
/// device-independent pixels.
/// </summary>
public readonly record struct ParagraphLineLayout(TextAlignment Alignment, double FirstLineIndent);
