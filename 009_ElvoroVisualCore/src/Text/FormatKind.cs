namespace Elvoro.VisualCore.Text;

/// <summary>
/// The kind of a <see cref="FormatRun"/>: inline styles, valued inline colours, paragraph roles
/// (headings, lists, screenplay elements, scene breaks) and paragraph alignment. Runs are stored
/// and mirrored to the viewer by member name, so names must match <c>ViewerFormatKind</c>.
/// </summary>
public enum FormatKind
{
    Bold,
    Italic,
    Strikethrough,
    Underline,
    TextColor,
    Highlight,
    Heading1,
    Heading2,
    Heading3,
    Bullet,
    Numbered,
    SceneBreak,
    SceneHeading,
    ScreenAction,
    Character,
    Dialogue,
    Parenthetical,
    Transition,
    AlignCenter,
    AlignRight,
    AlignJustify,
    Title
}
