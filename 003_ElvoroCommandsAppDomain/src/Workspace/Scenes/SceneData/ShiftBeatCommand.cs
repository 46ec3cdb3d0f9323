/*
 * Moves beats within a scene's Beats track on top of IdentityShiftCommand. The shown overloads all
 * chain to a constructor taking a scene resolver, a first and a last beat id, and a drop index.
 * The single-beat overloads pass the same id as both ends.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

/// <summary>
/// Reorders beats within a scene.
/// </summary>
public partial class ShiftBeatCommand : IdentityShiftCommand<BeatData>
{
	private readonly Func<Items.Scenes.Data.SceneData> _scene;

	/// <summary>
	/// For a single beat, that beat's id is passed as both the first and the last id.
	/// </summary>
	public ShiftBeatCommand(Items.Scenes.Data.SceneData scene, BeatData item, int dropIndex)
		: this(() => scene, item.Id, item.Id, dropIndex)
	{
	}

	public ShiftBeatCommand(Items.Scenes.Data.SceneData scene, BeatData fromItem, BeatData toItem, int dropIndex)
		: this(() => scene, fromItem.Id, toItem.Id, dropIndex)
	{
	}

	public ShiftBeatCommand(Func<Items.Scenes.Data.SceneData> resolveScene, BeatId itemId, int dropIndex)
		: this(resolveScene, itemId, itemId, dropIndex)
	{
	}

	/// <summary>
	/// The track is resolved on every call, so the command acts on whatever scene the resolver
	/// returns at that moment.
	/// </summary>
	private IdentityTrack<BeatData> TrackForExec() => _scene().Beats;

	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		var s = _scene();
	}
}
