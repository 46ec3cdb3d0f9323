namespace Elvoro.VisualCore.Text;

public static class FormatKinds
{
    /// <summary>
    /// Inline formatting that wraps a character range without changing paragraph structure.
    /// </summary>
    public static bool IsInline(FormatKind kind) =>
        IsToggleInline(kind) || IsValuedInline(kind);

    /// <summary>
    /// Toggle kinds are on or off; valued kinds such as TextColor and Highlight also carry a value.
    /// </summary>
    public static bool IsToggleInline(FormatKind kind) => kind is
        FormatKind.Bold or FormatKind.Italic or FormatKind.Strikethrough or FormatKind.Underline;

    public static bool IsValuedInline(this FormatKind kind) => kind is
        FormatKind.TextColor or FormatKind.Highlight;

    /// <summary>
    /// Paragraph-level formatting that determines the presentation of an entire paragraph.
    /// </summary>
    public static bool IsParagraph(FormatKind kind) => kind is
        FormatKind.Title or
        FormatKind.Heading1 or FormatKind.Heading2 or FormatKind.Heading3 or
        FormatKind.SceneBreak or FormatKind.SceneHeading or FormatKind.ScreenAction or
        FormatKind.Bullet or FormatKind.Numbered or
        FormatKind.Character or FormatKind.Dialogue or FormatKind.Parenthetical or FormatKind.Transition or
        FormatKind.AlignJustify or FormatKind.AlignCenter or FormatKind.AlignRight;

    /// <summary>
    /// Paragraph formatting that turns a paragraph into a list item.
    /// </summary>
    public static bool IsList(FormatKind kind) =>
        kind is FormatKind.Bullet or FormatKind.Numbered;

    /// <summary>
    /// Screenplay kinds are also paragraph kinds; keep both lists in step when adding one.
    /// </summary>
    public static bool IsScreenplay(FormatKind kind) => kind is
        FormatKind.Character or FormatKind.Dialogue or FormatKind.Parenthetical or FormatKind.Transition or
        FormatKind.SceneHeading or FormatKind.ScreenAction;

    /// <summary>
    /// Paragraph formatting that repositions a paragraph horizontally but does not
    /// affect its structural purpose. Alignment is independent of paragraph semantics.
    /// </summary>
    public static bool IsAlignment(FormatKind kind) =>
        kind is FormatKind.AlignJustify or FormatKind.AlignCenter or FormatKind.AlignRight;

    /// <summary>
    /// Paragraph kinds that define a paragraph's role: excludes alignment and list kinds, but
    /// includes screenplay kinds and headings.
    /// </summary>
    public static bool IsStructuralParagraph(FormatKind kind) =>
        IsParagraph(kind) && !IsAlignment(kind) && !IsList(kind);

    /// <summary>
    /// Title counts as a heading together with the three heading levels.
    /// </summary>
    public static bool IsHeading(FormatKind kind) => kind is
        FormatKind.Title or FormatKind.Heading1 or FormatKind.Heading2 or FormatKind.Heading3;
}
