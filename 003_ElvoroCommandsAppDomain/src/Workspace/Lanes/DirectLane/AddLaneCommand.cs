/*
 * Queues lanes for insertion into the workspace's main lane track, leaving the insertion and the
 * meaning of a null addIndex to IdentityAddCommand.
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
/// Handles the addition of new lanes to the lane track.
/// </summary>
public class AddLaneCommand : IdentityAddCommand<Lane>
{
	public AddLaneCommand(
		WorkspaceManager manager,
		IReadOnlyList<Lane> items,
		int? addIndex = null)
		: base(manager.Lanes, items, addIndex) { }

	/// <summary>
	/// Resolves the track lazily through resolveManager instead of binding one workspace's track at
	/// construction.
	/// </summary>
	public AddLaneCommand(
		Func<WorkspaceManager> resolveManager,
		IReadOnlyList<Lane> addItems,
		int? addIndex = null)
		: base(() => resolveManager().Lanes, addItems, addIndex) { }
}
