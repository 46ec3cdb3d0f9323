/*
 * Lists the kinds of image; None comes first, so an unset value is None.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public enum MapSubjectImageKind
{
    None,
    Profile,
    Icon
}
