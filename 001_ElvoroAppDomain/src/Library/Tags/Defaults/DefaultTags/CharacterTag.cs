/*
 * A character tag: a BaseTag whose type defaults to the built-in Character type, plus a clone
 * method. Every constructor ends in the base constructor. The parameterless and type-only forms
 * give a new id, an empty name, no profile or icon, and a trait folder from the type's
 * DeepCloneDefaultFolder.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.Ids;


namespace Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;


public class CharacterTag : BaseTag
{
 /// <summary>
 /// Same as the typed constructor, with DefaultTagTypes.Character passed as the type.
 /// </summary>
 public CharacterTag(
  TagId id,
  string name,
  ImageAsset? profile,
  ImageAsset? icon,
  TraitFolder items,
  string colorHex = "",
  int storyStartValue = 0,
  IReadOnlyList<TagRelationshipSeed>? relationshipStarts = null)
  : this(id, name, DefaultTagTypes.Character, profile, icon, items, colorHex, storyStartValue, relationshipStarts)
 {
 }
 public CharacterTag(
  TagId id,
  string name,
  TagType type,
  ImageAsset? profile,
  ImageAsset? icon,
  TraitFolder items,
  string colorHex = "",
  int storyStartValue = 0,
  IReadOnlyList<TagRelationshipSeed>? relationshipStarts = null)
  : base(id, name, type, profile, icon, items, colorHex, storyStartValue, relationshipStarts)
 {
 }

 public CharacterTag()
  : this(TagId.New(), string.Empty, (ImageAsset?)null, (ImageAsset?)null, DefaultTagTypes.Character.DeepCloneDefaultFolder())
 {
 }

 public CharacterTag(TagType type)
  : this(TagId.New(), string.Empty, type, (ImageAsset?)null, (ImageAsset?)null, type.DeepCloneDefaultFolder())
 {
 }

 /// <summary>
 /// The clone keeps the same Id, so it has the same identity as the source.
 /// </summary>
 public override CharacterTag CloneShallow()
 {
  var clone = new CharacterTag(
   Id,
   Name,
   Type,
   Profile,
   Icon,
   TraitFolder.CloneDeepPreservingIds(),
   Color.BodyColor,
   StoryStartValue,
   RelationshipStarts.ToList());
  // Images and the profile and icon glyph settings are not constructor parameters, so they are
  // copied after construction.
  clone.Images.AddRange(Images.Items);
  clone.SetProfileGlyph(ProfileGlyph, ProfileWeight, ProfileColorHex);
  clone.IconGlyph = IconGlyph;
  clone.IconWeight = IconWeight;
  clone.IconColorHex = IconColorHex;
  clone.IsImportant = IsImportant;
  return clone;
 }
}
