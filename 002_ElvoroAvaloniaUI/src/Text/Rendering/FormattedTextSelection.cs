/*
 * Holds a selected range of formatted text: its start offset, its length and the selected text.
 */
namespace Elvoro.AvaloniaUI.Text.Rendering;

public sealed record FormattedTextSelection(int Start, int Length, string Text);
