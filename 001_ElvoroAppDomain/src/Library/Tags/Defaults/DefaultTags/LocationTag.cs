/*
 * Defines the location tag, which uses the Location tag type unless another type is passed in.
 * Constructors cover restoring saved state and creating blank tags, and a copy method carries the
 * tag's state onto a new instance.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags
{
public class LocationTag : BaseTag
{
/// <summary>
/// This overload has no type parameter, so it forwards to the typed constructor with
/// DefaultTagTypes.Location.
/// </summary>
public LocationTag(TagId id, string name, ImageAsset profile, ImageAsset icon, TraitFolder items, string colorHex = "", int storyStartValue = 0, IReadOnlyList<TagRelationshipSeed>? relationshipStarts = null)
: this(id, name, DefaultTagTypes.Location, profile, icon, items, colorHex, storyStartValue, relationshipStarts)
{
}

public LocationTag(TagId id, string name, TagType type, ImageAsset profile, ImageAsset icon, TraitFolder items, string colorHex = "", int storyStartValue = 0, IReadOnlyList<TagRelationshipSeed>? relationshipStarts = null)
: base(id, name, type, profile, icon, items, colorHex, storyStartValue, relationshipStarts)
{
}

/// <summary>
/// Blank location tag: a new id, an empty name, null profile and icon, and a trait folder from the
/// Location type's DeepCloneDefaultFolder.
/// </summary>
public LocationTag()
: this(TagId.New(), string.Empty, null, null, DefaultTagTypes.Location.DeepCloneDefaultFolder())
{
}

public LocationTag(TagType type)
: this(TagId.New(), string.Empty, type, null, null, type.DeepCloneDefaultFolder())
{
}

public override LocationTag CloneShallow()
{
// The copy keeps the current Type, which may differ from Location if the typed constructor was
// used. The trait folder is cloned with ids preserved, and the relationship starts go into a new
// list.
var copy = new LocationTag(Id, Name, Type, Profile, Icon, TraitFolder.CloneDeepPreservingIds(), Color.BodyColor, StoryStartValue, RelationshipStarts.ToList());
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
