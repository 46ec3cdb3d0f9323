/*
 * A relation between two tags for display: each end has a tag id, name, color and an icon made of
 * an optional image, a glyph and a weight.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.SceneReading;

public interface ISceneRelationReadPresentation
{
    Guid FromTagId { get; }
    string FromName { get; }
    string FromColorHex { get; }
    Guid ToTagId { get; }
    string ToName { get; }
    string ToColorHex { get; }
    ImageAsset? FromIconImage { get; }
    string FromIconGlyph { get; }
    PhosphorWeight FromIconWeight { get; }
    ImageAsset? ToIconImage { get; }
    string ToIconGlyph { get; }
    PhosphorWeight ToIconWeight { get; }
    /// <summary>
    /// The valence icon belongs to the relation itself, not to either end.
    /// </summary>
    string ValenceIcon { get; }
}
