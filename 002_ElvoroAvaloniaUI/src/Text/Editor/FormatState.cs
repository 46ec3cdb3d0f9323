using Avalonia.Media;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Text.Editor;

/// <summary>
/// What the caret currently holds: for each format role, either a kind set or — for
/// alignment — direct. The ribbon toggle buttons read this to show their pressed state.
/// </summary>
public readonly record struct FormatState(
    IReadOnlySet<FormatKind>   InlineKinds,     // e.g. { Bold, Italic }
    FormatKind?                ParagraphKind,   // e.g. Body
    FormatKind?                ListKind,        // e.g. Bulleted
    int                        IndentLevel,
    FormatKind?                Alignment = null);
