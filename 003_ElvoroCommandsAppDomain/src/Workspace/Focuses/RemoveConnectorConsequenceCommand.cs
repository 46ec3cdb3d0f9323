/*
 * Removes consequences from a focus connect by giving the generic track-item remover three things:
 * a lazy connect lookup reused from AddConnectorConsequenceCommand.FindConnect, a selector for the
 * connect's Consequences, and raw id values. The other overloads all route into the first
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Represents a command that removes one or more consequences from a specified connect in a workspace.
/// </summary>
public class RemoveConnectorConsequenceCommand
	: TrackItemRemoveCommand<FocusConnect, ConsequenceData>
{
	/// <summary>
	/// Select is deferred, so consequenceIds is read only when the base enumerates the projected
	/// values.
	/// </summary>
	public RemoveConnectorConsequenceCommand(
		Func<WorkspaceManager> resolveWorkspace,
		FocusConnectId connectId,
		IEnumerable<ConsequenceId> consequenceIds)
		: base(
			() => AddConnectorConsequenceCommand.FindConnect(resolveWorkspace(), connectId),
			connect => connect.Consequences,
			consequenceIds.Select(id => id.Value))
	{
	}
	/// <summary>
	/// A single id becomes a one-element collection, so the removal path is the same as for many
	/// ids.
	/// </summary>
	public RemoveConnectorConsequenceCommand(
		Func<WorkspaceManager> resolveWorkspace,
		FocusConnectId connectId,
		ConsequenceId consequenceId)
		: this(resolveWorkspace, connectId, [consequenceId])
	{
	}

	/// <summary>
	/// The given workspace is captured in a resolver lambda that always returns that same instance.
	/// </summary>
	public RemoveConnectorConsequenceCommand(WorkspaceManager workspace, FocusConnectId connectId, ConsequenceId consequenceId)
		: this(() => workspace, connectId, [consequenceId])
	{
	}

	public RemoveConnectorConsequenceCommand(WorkspaceManager workspace, FocusConnectId connectId, IEnumerable<ConsequenceId> consequenceIds)
		: this(() => workspace, connectId, consequenceIds)
	{
	}

	/// <summary>
	/// The label is constant, the same whether one or several consequences are removed.
	/// </summary>
	public override string DisplayLabel => "Remove consequence";
}
