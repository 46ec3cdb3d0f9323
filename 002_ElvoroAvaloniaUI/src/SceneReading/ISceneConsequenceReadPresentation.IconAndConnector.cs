/*
 * Part of a consequence's read presentation: its icon glyph and subject connector text.
 */
namespace Elvoro.AvaloniaUI.SceneReading;

public partial interface ISceneConsequenceReadPresentation
{
    string IconGlyph { get; }
    string SubjectConnector { get; }
}
