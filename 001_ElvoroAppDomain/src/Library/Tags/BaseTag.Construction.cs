using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.AppDomain.Library.Tags;

public abstract partial class BaseTag
{
    /// <summary>
    /// Uses the given folder as it is. A blank color falls back to the type's body color; the
    /// relationship starts are copied into the tag's own list.
    /// </summary>
    protected BaseTag(
        TagId id,
        string name,
        TagType type,
        ImageAsset? profile,
        ImageAsset? icon,
        TraitFolder items,
        string colorHex = "",
        int storyStartValue = 0,
        IReadOnlyList<TagRelationshipSeed>? relationshipStarts = null)
        : base(id)
    {
        Type = type ?? throw new ArgumentNullException(nameof(type));
        TraitFolder = items ?? throw new ArgumentNullException(nameof(items));
        Name = name ?? string.Empty;
        Profile = profile;
        Icon = icon;
        string resolvedColorHex = string.IsNullOrWhiteSpace(colorHex) ? type.Color.BodyColor : colorHex;
        Color = new ItemColor(resolvedColorHex, resolvedColorHex);
        StoryStartValue = storyStartValue;
        RelationshipStarts = relationshipStarts?.ToList() ?? [];
        Images = TrackFactory.NewIdentityStack<ImageAsset>();
    }
}
