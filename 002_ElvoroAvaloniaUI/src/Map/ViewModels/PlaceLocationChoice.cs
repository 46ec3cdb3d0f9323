using System;
using Avalonia.Media;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Map.ViewModels;

/// <summary>
/// The "Place a location" picker's item: one <c>Location</c> tag
/// (<c>DefaultTags.LocationTag</c>). Wrapping the tag rather than copying it
/// means a name edit made elsewhere shows up here on the next pick.
/// </summary>
public sealed record PlaceLocationChoice(Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.LocationTag Tag) : IPickerEntity
{
    /// <inheritdoc />
    public string Name => Tag.Name;

    /// <inheritdoc />
    public string TypeName => Tag.Type.Name;

    /// <inheritdoc />
    public string Display => Tag.Name;

    /// <summary>The tag's own icon, else its tag type's (the usual own→type fallback).</summary>
    ImageAsset? IPickerEntity.IconAsset => Tag.Icon ?? Tag.Type.IconAsset;

    /// <summary>The viewbox-relative Phosphor path of an authored glyph, else the placeholder.</summary>
    string? IPickerEntity.IconGlyph => TagIconLadder.Glyph(Tag);

    /// <summary>The authored glyph's weight.</summary>
    PhosphorWeight IPickerEntity.IconWeight => TagIconLadder.Weight(Tag);

    /// <summary>The authored glyph's color, only when the tag has one — none lets the menu color the fallback ink.</summary>
    string? IPickerEntity.IconColorHex => TagIconLadder.HasAuthoredGlyph(Tag) ? TagIconLadder.ColorHex(Tag) : null;
}
