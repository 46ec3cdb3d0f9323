/*
 * Removes tags from a beat's Tags track by id, converting typed tag ids to their raw values for
 * the base remove command.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Beats.Tags;

public class RemoveBeatTagCommand :
    TrackItemRemoveCommand<
        BeatData,
        BaseTag
    >
{
    public RemoveBeatTagCommand(
        Func<BeatData> resolveBeat,
        IEnumerable<TagId> itemIds
    )
        : base(
            resolveBeat,
            beat => beat.Tags,
            itemIds.Select(static id => id.Value)
        )
    {
    }

    /// <summary>
    /// Takes tag objects, maps each to its Id and forwards a fixed-beat resolver. Both Select
    /// projections are lazy and are only evaluated when enumerated.
    /// </summary>
    public RemoveBeatTagCommand(
        BeatData e,
        IEnumerable<BaseTag> items
    )
        : this(
            () => e,
            items.Select(static i => i.Id)
        )
    {
    }
}
