/*
 * Carries icon values worked out ahead of time for a scene marker, and shows them in the picker
 * under a fixed Markers label.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

public sealed record SceneMarkerPickerChoice(
    MarkerId Id,
    string Name,
    string ColorHex,
    ImageAsset IconAssetValue,
    string IconGlyphValue,
    PhosphorWeight IconWeightValue,
    string IconColorHexValue = null)
    : IPickerEntity
{
    public string TypeName => "Markers";
    public string Display => Name;
    ImageAsset IPickerEntity.IconAsset => IconAssetValue;
    /// <summary>
    /// A null glyph falls back to map-pin, so this member never returns null.
    /// </summary>
    string IPickerEntity.IconGlyph => IconGlyphValue ?? "map-pin";
    PhosphorWeight IPickerEntity.IconWeight => IconWeightValue;
    string IPickerEntity.IconColorHex => IconColorHexValue;
}
