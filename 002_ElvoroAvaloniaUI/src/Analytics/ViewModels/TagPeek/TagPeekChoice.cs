using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;

/// <summary>
/// One choosable tag in the Tag Peek and Reference Peek pickers, carrying the wrapped tag plus the icon
/// facts the shared picker layer renders (the tag's own authored glyph, falling back to its tag type's,
/// via <see cref="TagIconLadder"/>). The picker is generic over <see cref="IIdentifiedPickerEntity"/> with
/// this as the concrete <c>PickerEntityVm&lt;TagPeekChoice&gt;</c> element type, so lookup
/// (<see cref="IPickerEntity.Name"/>, <see cref="IIdentifiedPickerEntity.EntityId"/>,
/// <see cref="IPickerEntity.TypeName"/>) stays distinct from what the picker displays (<see cref="Display"/>).
/// </summary>
public sealed record TagPeekChoice(BaseTag Tag) : IIdentifiedPickerEntity
{
   /// <summary>The scoping id; the live handle the app keeps for this tag.</summary>
   public TagId Id => Tag.Id;

   /// <summary>
   /// Exposes the raw Guid of the tag id for the picker's generic lookup.
   /// </summary>
   public Guid EntityId => Tag.Id.Value;

   public string Name => Tag.Name;

   string IPickerEntity.TypeName => Tag.Type.Name;

   /// <summary>The text the picker's text column shows for this entry: just the tag's own name.</summary>
   public string Display => Tag.Name;

   /// <summary>
   /// The tag's own icon asset wins, and the tag type's asset is only a fallback.
   /// </summary>
   ImageAsset? IPickerEntity.IconAsset => Tag.Icon ?? Tag.Type.IconAsset;

   string? IPickerEntity.IconGlyph => TagIconLadder.Glyph(Tag);

   PhosphorWeight IPickerEntity.IconWeight => TagIconLadder.Weight(Tag);

   /// <summary>
   /// Only a glyph authored on the tag itself gets a colour, so a type-level fallback glyph gets
   /// null here.
   /// </summary>
   string? IPickerEntity.IconColorHex
      => TagIconLadder.HasAuthoredGlyph(Tag) ? TagIconLadder.ColorHex(Tag) : null;

   /// <summary>Tags the peek presentation can describe, sorted by tag type name, then tag name.</summary>
   public static IReadOnlyList<TagPeekChoice> BuildOrdered(IEnumerable<BaseTag> tags)
   {
      ArgumentNullException.ThrowIfNull(tags);
      // OrderBy/ThenBy are stable, so tags with equal type and tag names keep their input order.
      // The result is materialised, so it is sorted once.
      return [.. tags.OrderBy(tag => tag.Type.Name).ThenBy(tag => tag.Name).Select(tag => new TagPeekChoice(tag))];
   }
}
