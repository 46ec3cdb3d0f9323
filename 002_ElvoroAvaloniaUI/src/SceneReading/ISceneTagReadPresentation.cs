/*
 * One tag for display: its id, type name and name, color, and an icon made of an optional image
 * plus a glyph and weight.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.SceneReading;

public interface ISceneTagReadPresentation
{
    Guid TagId { get; }
    string TypeName { get; }
    string Name { get; }
    string ColorHex { get; }
    ImageAsset? IconImage { get; }
    string IconGlyph { get; }
    PhosphorWeight IconWeight { get; }
}
