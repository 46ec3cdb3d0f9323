/*
 * Defines a tag whose type comes from the caller. Its constructors either restore a full tag or
 * create a blank one seeded from the type's default trait folder, and it has a copy method.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags
{
public class CustomTag : BaseTag
{
public CustomTag(TagId id, string name, TagType type, ImageAsset profile, ImageAsset icon, TraitFolder items, string colorHex = "", int storyStartValue = 0, IReadOnlyList<TagRelationshipSeed>? relationshipStarts = null)
: base(id, name, type, profile, icon, items, colorHex, storyStartValue, relationshipStarts)
{
}

/// <summary>
/// Blank tag: a new id, an empty name, no profile or icon image, and the folder returned by the
/// type's DeepCloneDefaultFolder.
/// </summary>
public CustomTag(TagType type)
: this(TagId.New(), string.Empty, type, null, null, type.DeepCloneDefaultFolder())
{
}

public override CustomTag CloneShallow()
{
// The copy keeps the id and clones the trait folder with ids preserved. Images, glyphs, icon
// fields and importance are set afterwards because the constructor does not take them.
var copy = new CustomTag(Id, Name, Type, Profile, Icon, TraitFolder.CloneDeepPreservingIds(), Color.BodyColor, StoryStartValue, RelationshipStarts.ToList());
copy.Images.AddRange(Images.Items);
copy.SetProfileGlyph(ProfileGlyph, ProfileWeight, ProfileColorHex);
copy.IconGlyph = IconGlyph;
copy.IconWeight = IconWeight;
copy.IconColorHex = IconColorHex;
copy.IsImportant = IsImportant;
return copy;
}
}
}
