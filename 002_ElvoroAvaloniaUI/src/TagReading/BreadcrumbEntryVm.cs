using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.TagReading;

/// <summary>One authored ancestor scene label chip in the active card's reader-facing label rail.</summary>
/// <param name="Name">Resolved scene display name.</param>
/// <param name="TypeName">Human-readable scene type label.</param>
/// <param name="ColorHex">Hex palette tile color for the chip.</param>
/// <param name="IsCurrent">True when this chip is the terminating scene label for the active card.</param>
/// <param name="TargetTagId">Scene tag that activates when this chip is clicked.</param>
/// <param name="IconImage">Optional custom icon image asset rendered inside the chip.</param>
/// <param name="IconGlyph">Optional Phosphor glyph rendered when no custom image is available.</param>
/// <param name="IconWeight">Phosphor weight used when rendering <paramref name="IconGlyph"/>.</param>
/// <param name="IconColorHex">Optional foreground ink color for the Phosphor glyph.</param>
public sealed record BreadcrumbEntryVm(
    string Name,
    string TypeName,
    string ColorHex,
    bool IsCurrent,
    TagId TargetTagId,
    ImageAsset? IconImage = null,
    string? IconGlyph = null,
    PhosphorWeight IconWeight = PhosphorWeight.Regular,
    string? IconColorHex = null);
