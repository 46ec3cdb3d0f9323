/*
 * Removes background lanes by id, adding two checks to IdentityRemoveCommand: every id must
 * resolve in the track, and no lane being removed may still hold a focus. Both public constructors
 * reduce their input to a track resolver and a list of raw Guid ids. The private constructor keeps
 * those so the validation overrides and the shadow command can look the lanes up again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;

/// <summary>
/// Removes background lanes that no longer carry focuses.
/// </summary>
public sealed class RemoveBackgroundLaneCommand : IdentityRemoveCommand<Lane>
{
	/// <summary>
	/// The same resolver is given to the base and kept here, so validation reads the same track the
	/// removal acts on.
	/// </summary>
	private readonly Func<IdentityTrack<Lane>> _resolveLanes;
	private readonly IReadOnlyList<Guid> _laneIds;

	public RemoveBackgroundLaneCommand(WorkspaceManager manager, IReadOnlyList<Lane> items) : this(
		() => manager.BackgroundLanes,
		items.Select(item => item.Id.Value).ToList()) { }

	public RemoveBackgroundLaneCommand(
		Func<WorkspaceManager> resolveManager,
		IReadOnlyList<LaneId> removeIds) : this(
		() => resolveManager().BackgroundLanes,
		removeIds.Select(id => id.Value).ToList()) { }

	/// <summary>
	/// Both public constructors funnel into this one, which the shadow command also uses with a
	/// cloned track.
	/// </summary>
	private RemoveBackgroundLaneCommand(
		Func<IdentityTrack<Lane>> resolveLanes,
		IReadOnlyList<Guid> laneIds) : base(resolveLanes, laneIds)
	{
		_resolveLanes = resolveLanes;
		_laneIds = laneIds;
	}

	/// <summary>
	/// Looks up every id after the base checks and discards the result, so any failure GetById
	/// raises for an unknown id surfaces during resolution.
	/// </summary>
	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		IdentityTrack<Lane> lanes = _resolveLanes();
		foreach (Guid laneId in _laneIds)
		{
			_ = lanes.GetById(laneId);
		}
	}

	/// <summary>
	/// For example, a lane holding 2 focuses is refused with a message naming 2; one empty lane
	/// anywhere in the list does not let the others through.
	/// </summary>
	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		IdentityTrack<Lane> lanes = _resolveLanes();
		foreach (Guid laneId in _laneIds)
		{
			Lane lane = lanes.GetById(laneId);
			if (lane.Focuses.Items.Count > 0)
			{
				throw new Core.Support.Exceptions.HighLevelValidateException(
					$"The background lane still holds {lane.Focuses.Items.Count} focus(es); " +
					"empty it before removing the lane.");
			}
		}
	}

	/// <inheritdoc />
	protected override Command CreateShadowCommand()
	{
		// The shadow runs against a shallow copy of the track with the same ids, so its removal
		// changes the copy's lane list, not the live one.
		IdentityTrack<Lane> clonedLanes = _resolveLanes().CloneShallow();
		return new RemoveBackgroundLaneCommand(() => clonedLanes, _laneIds);
	}
}
