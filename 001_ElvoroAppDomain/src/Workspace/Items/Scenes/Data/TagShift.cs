using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Data;

/// <summary>
/// A beat's change to one tag: a fortune shift when <see cref="TargetTagId"/> is null, or a change in
/// the relationship from <see cref="TagId"/> to <see cref="TargetTagId"/> when it is set. The signed
/// <see cref="Valence"/> gives the direction and <see cref="Magnitude"/> the size; an untargeted shift
/// may also carry the thread <see cref="Role"/> the beat plays for the tag.
/// </summary>
public sealed class TagShift : Identity<TagShift, ShiftId>, IDeepCloneable<TagShift>
{
    public TagShift(ShiftId id, TagId tagId, TagId? targetTagId, int valence, int magnitude, ThreadRole? role = null)
        : base(id)
    {
        TagId = tagId;
        TargetTagId = targetTagId;
        Valence = valence;
        Magnitude = magnitude;
        Role = role;
    }

    /// <summary>
    /// Gets a new id, so two shifts made from the same values are still different items.
    /// </summary>
    public TagShift(TagId tagId, TagId? targetTagId, int valence, int magnitude, ThreadRole? role = null)
        : this(ShiftId.New(), tagId, targetTagId, valence, magnitude, role)
    {
    }

    /// <summary>The tag whose fortune (or relationship) shifts.</summary>
    public TagId TagId { get; }

    /// <summary>The other end of a relationship shift, or null for a fortune shift.</summary>
    public TagId? TargetTagId { get; }

    /// <summary>Direction of the shift: below zero worse, above zero better, zero neutral.</summary>
    public int Valence { get; }

    /// <summary>Size of the shift.</summary>
    public int Magnitude { get; }

    /// <summary>The thread role of the beat for this tag, or null when none is set.</summary>
    public ThreadRole? Role { get; }

    /// <summary>
    /// The copy gets a new id and the same values.
    /// </summary>
    public TagShift CloneDeep() => new(ShiftId.New(), TagId, TargetTagId, Valence, Magnitude, Role);
}
