using System;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>A tag relation badge: both endpoint tags with their name, colour and icon, plus the
/// relation's valence icon.</summary>
public interface ISceneRelationReadPresentation
{
    Guid FromTagId { get; }

    string FromName { get; }

    /// <summary>
    /// Null when the tag has no colour; the glyph and image fields below are nullable the same way.
    /// </summary>
    string? FromColorHex { get; }

    /// <summary>Image icon — draws in place of the glyph when non-null.</summary>
    ImageAsset? FromIconImage { get; }

    string? FromIconGlyph { get; }

    PhosphorWeight FromIconWeight { get; }

    /// <summary>
    /// The To* members mirror the From* members for the other endpoint tag.
    /// </summary>
    Guid ToTagId { get; }

    string ToName { get; }

    string? ToColorHex { get; }

    /// <summary>Image icon — draws in place of the glyph when non-null.</summary>
    ImageAsset? ToIconImage { get; }

    string? ToIconGlyph { get; }

    PhosphorWeight ToIconWeight { get; }

    /// <summary>
    /// Null when the relation has no valence icon to show.
    /// </summary>
    string? ValenceIcon { get; }
}
