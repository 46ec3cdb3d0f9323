using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.TagReading;

/// <summary>
/// A story forward-link rendered as an accent chip in the tag header,
/// mirroring Flipside’s Jump chip but for the tag’s story out-links (Ongoing, Reply…).
/// The activation semantic lives host-side in <see cref="Elvoro.AppDomain.StoryLinkActivationService"/>;
/// this carries only the display payload and which tag a click navigates to.
/// </summary>
public sealed record StoryLinkEntryVm(
    string Name,
    string TypeName,
    string ColorHex,
    TagId TargetTagId,
    ImageAsset? IconImage = null,
    string? IconGlyph = null,
    PhosphorWeight IconWeight = PhosphorWeight.Regular,
    string? IconColorHex = null);
