/*
 * Adds tags to a beat's Tags track through the base add command. Admission gains one extra rule: a
 * beat holds at most one location tag, counting existing and incoming tags together. The change is
 * reported as a Scene structure change.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using DefaultTags = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Beats.Tags;

public class AddBeatTagCommand : TrackItemAddCommand<BeatData, BaseTag>
{
    public AddBeatTagCommand(Func<BeatData> resolveBeat, IReadOnlyList<BaseTag> addItems, int? addIndex = null)
        : base(resolveBeat, beat => beat.Tags, addItems, addIndex)
    {
    }

    public AddBeatTagCommand(BeatData e, IReadOnlyList<BaseTag> addItems, int? addIndex = null)
        : this(() => e, addItems, addIndex)
    {
    }

    public override ChangeSet DescribeChanges() => ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Structure);
    protected override void ValidateAdmission()
    {
        // Base admission runs first. The location check then reads the owner as it is resolved at
        // admission time.
        base.ValidateAdmission();
        ValidateLocationTagLimit(ResolveOwner(), AddedItems);
    }

    /// <summary>
    /// Determines whether adding a tag would
    /// exceed the beat's location-tag limit.
    /// </summary>
    public static bool WouldExceedLocationLimit(BeatData beat, IReadOnlyList<BaseTag> addItems)
    {
        ArgumentNullException.ThrowIfNull(beat);
        ArgumentNullException.ThrowIfNull(addItems);

        int existing = beat.Tags.Items.Count(static tag => tag is DefaultTags.LocationTag);

        int additions = addItems.Count(static tag => tag is DefaultTags.LocationTag);

        // Example: one location tag already on the beat plus one in addItems gives 1 + 1 = 2 > 1,
        // so this returns true. No existing location tag and one added gives 1, which passes. Two
        // location tags in one batch also fail.
        return existing + additions > 1;
    }

    private static void ValidateLocationTagLimit(BeatData beat, IReadOnlyList<BaseTag> addItems)
    {
        if (WouldExceedLocationLimit(beat, addItems))
            throw new HighLevelValidateException("An event can have only one location tag.");
    }
}
