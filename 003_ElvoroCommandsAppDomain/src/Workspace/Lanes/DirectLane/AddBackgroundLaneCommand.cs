/*
 * Queues lanes for insertion into the workspace's background lane track and leaves the insertion
 * itself to IdentityAddCommand, passing addIndex through unchanged.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;

namespace Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;

/// <summary>
/// Inserts lanes into the background lane track.
/// </summary>
public sealed class AddBackgroundLaneCommand : IdentityAddCommand<Lane>
{
	public AddBackgroundLaneCommand(
		WorkspaceManager manager,
		IReadOnlyList<Lane> items,
		int? addIndex = null)
		: base(manager.BackgroundLanes, items, addIndex) { }

	/// <summary>
	/// The track is looked up through a delegate, so it comes from whichever workspace
	/// resolveManager returns when the base calls it.
	/// </summary>
	public AddBackgroundLaneCommand(
		Func<WorkspaceManager> resolveManager,
		IReadOnlyList<Lane> addItems,
		int? addIndex = null)
		: base(() => resolveManager().BackgroundLanes, addItems, addIndex) { }
}
