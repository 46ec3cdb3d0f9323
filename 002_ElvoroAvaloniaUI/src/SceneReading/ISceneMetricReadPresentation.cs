/*
 * One scene metric for display: key name, icon glyph, color and formatted value text.
 */
namespace Elvoro.AvaloniaUI.SceneReading;

public interface ISceneMetricReadPresentation
{
    string KeyName { get; }
    string IconGlyph { get; }
    string ColorHex { get; }
    string ValueText { get; }
}
