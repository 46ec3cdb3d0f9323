using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

public class RemoveBeatCommand : GroupCommand
{
    private Func<SceneData> _resolveScene;
    private readonly List<BeatId> _itemIds;

    public RemoveBeatCommand(
        Func<SceneData> resolveScene,
        IEnumerable<BeatId> itemIds
    )
    {
        _resolveScene = resolveScene;
        // Copies the ids into a list so a lazy sequence is read only once and the shadow gets the
        // same ids.
        _itemIds = [.. itemIds];
    }

    public RemoveBeatCommand(
        SceneData scene,
        IEnumerable<BeatData> items
    ) : this(() => scene, items.Select(i => i.Id)) { }

    public override string DisplayLabel => "Delete beat";

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        _ = _resolveScene();
    }

    protected override void PopulateCommands()
    {
        // Beat removal requires the deletion-time sweep: a beat's id rides
        // in status list(s) on sibling beats, and removing it without reaching back to the edits there leaves the structure referencing an id that no longer exists.
        AddCommand(new IdentityRemoveCommand<BeatData>(
            () => _resolveScene().Beats,
            _itemIds.Select(id => id.Value)
        ));
        // The scrub runs after the removal, inside the same group, so undoing the group restores
        // the beats and their status lists together.
        AddCommand(new ScrubDraftBeatStatusListsCommand(_resolveScene, _itemIds));
    }

    protected override Command CreateShadowCommand()
    {
        // A deep clone is used because the scrub edits status lists on the other beats, not only
        // the beat track.
        var clone = _resolveScene().CloneDeep();
        return new RemoveBeatCommand(() => clone, _itemIds);
    }
}
