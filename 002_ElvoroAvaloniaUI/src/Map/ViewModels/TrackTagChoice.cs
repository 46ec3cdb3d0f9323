using System;
using Avalonia.Media;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Map.ViewModels;

/// <summary>
/// The "Track" picker's row vocabulary: a concrete tag row or the
/// stop-tracking sentinel (a null <see cref="Tag"/>) in a single type, so the
/// picker's item list needs no casting (same shape as
/// <see cref="PlaceLocationChoice"/>). The sentinel carries
/// <see cref="IsStopSentinel"/>.
/// </summary>
public sealed record TrackTagChoice(BaseTag? Tag) : IPickerEntity
{
    /// <summary>Whether this row is the stop-tracking sentinel (the Track picker's first row).</summary>
    public bool IsStopSentinel => Tag is null;

    /// <summary>The tracked tag's id; <see cref="TagId.None"/> on the sentinel.</summary>
    public TagId Id => Tag?.Id ?? TagId.None;

    /// <inheritdoc />
    public string Name => Tag?.Name ?? "Not tracking";

    /// <inheritdoc />
    public string TypeName => Tag?.Type.Name ?? string.Empty;

    /// <inheritdoc />
    public string Display => Name;

    /// <summary>The tag's own icon, else its tag type's; none on the sentinel.</summary>
    ImageAsset? IPickerEntity.IconAsset => Tag?.Icon ?? Tag?.Type.IconAsset;

    /// <summary>The viewbox-relative Phosphor path of an authored glyph, else the placeholder.</summary>
    string? IPickerEntity.IconGlyph => Tag is null ? null : TagIconLadder.Glyph(Tag);

    /// <summary>The authored glyph's weight; <c>Fill</c> on the sentinel, matching the filled empty-state mark.</summary>
    PhosphorWeight IPickerEntity.IconWeight => Tag is null ? PhosphorWeight.Fill : TagIconLadder.Weight(Tag);

    /// <summary>The authored glyph's color, only when the tag has one — none lets the menu color the fallback ink (the sentinel included).</summary>
    string? IPickerEntity.IconColorHex =>
        Tag is not null && TagIconLadder.HasAuthoredGlyph(Tag) ? TagIconLadder.ColorHex(Tag) : null;
}
