/*
 * Adds one connection between two focuses and validates it in two stages. Resolution only checks
 * that both ids still resolve. Admission rejects self-links, background focuses, duplicates,
 * sources unreachable from the root and out-of-range merge offsets, then blocks any graph issue
 * the new edge would introduce. Because the workspace is reached through a delegate, the shadow
 * can rebind it to a clone, and the stored ids then resolve to the clone's focus objects.
 * Population adds the same connection instance to the source's outgoing and the target's incoming
 * collections.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Structures.Tracks;
using Elvoro.VisualCore.Graph;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Connects two existing focuses by storing a <see cref="FocusConnect"/> once
/// on each side. The shared model gives fan-in and fan-out without a second
/// connection object. Merge placement is expressed on the incoming connect,
/// using a coordinate local to the target focus. Validation examines the local
/// endpoints and then the complete focus graph that would result.
/// </summary>
public sealed class ConnectFocusCommand : GroupCommand
{
	/// <summary>
	/// The single instance stored on both sides; the shadow holds its own shallow clone instead.
	/// </summary>
	private readonly FocusConnect _connection;

	private readonly FocusId _fromFocusId;

	/// <summary>
	/// Called on every use rather than captured as an object, so the shadow and its nested add
	/// commands resolve against the cloned workspace.
	/// </summary>
	private readonly Func<WorkspaceManager> _resolveWorkspace;

	private readonly FocusId _toFocusId;

	/// <summary>
	/// Attaches the source at the start of the target focus.
	/// </summary>
	public ConnectFocusCommand(
		WorkspaceManager workspace, 
		Focus fromFocus, 
		Focus toFocus)
		: this(
			workspace, 
			fromFocus, 
			toFocus, 
			toFocus.Start)
	{ }

	/// <summary>
	/// Attaches the source at the given merge index.
	/// </summary>
	public ConnectFocusCommand(
		WorkspaceManager workspace, 
		Focus fromFocus, 
		Focus toFocus,
		int mergeIndex)
		: this(
			  () => workspace, 
			  fromFocus.Id, 
			  toFocus.Id, 
			  new FocusConnect(fromFocus, toFocus, mergeIndex))
	{ }

	private ConnectFocusCommand(
		Func<WorkspaceManager> resolveWorkspace, 
		FocusId fromFocusId, 
		FocusId toFocusId, 
		FocusConnect connection)
	{
		_resolveWorkspace = resolveWorkspace;
		_fromFocusId = fromFocusId;
		_toFocusId = toFocusId;
		_connection = connection;
	}

	protected override Command CreateShadowCommand()
	{
		// Only the two focuses whose connection collections change are isolated in the clone.
		var workspaceClone =
			_resolveWorkspace().CloneShallowWithFocusesIsolated(
				[_fromFocusId, _toFocusId]);

		var connectionClone = _connection.CloneShallow();

		return new ConnectFocusCommand(
			() => workspaceClone, 
			_fromFocusId, 
			_toFocusId, 
			connectionClone);
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();

		var workspace = _resolveWorkspace();
		_ = ResolveFocus(workspace, _fromFocusId);
		_ = ResolveFocus(workspace, _toFocusId);
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();

		var workspace = _resolveWorkspace();
		var fromFocus = ResolveFocus(workspace, _fromFocusId);
		var toFocus = ResolveFocus(workspace, _toFocusId);

		if (fromFocus.Id.Equals(toFocus.Id))
			throw new HighLevelValidateException(
				"A focus cannot connect to itself.");

		if (workspace.IsBackgroundFocus(fromFocus.Id)
			|| workspace.IsBackgroundFocus(toFocus.Id))
			throw new HighLevelValidateException(
				"Background focuses cannot be connected. They live outside the story graph.");

		// Only the source's outgoing list is searched, so an existing connect in the opposite
		// direction does not count as a duplicate.
		if (fromFocus.Outgoing.Items.Any(connection =>
			connection.ToId.Equals(toFocus.Id)))
			throw new HighLevelValidateException(
				"These focuses are already connected.");

		if (!IsReachableFromRoot(workspace, fromFocus.Id))
			throw new HighLevelValidateException(
				"A connection must start from a focus reachable from the story root.");

		// The offset is local to the target: for Length 10, offsets 0 through 9 pass and 10 is
		// rejected.
		if (_connection.MergeOffset < 0
			|| _connection.MergeOffset >= toFocus.Length)
			throw new HighLevelValidateException(
				"The merge point must lie inside the target focus.");

		// The current issues are captured first so that only problems added by the new edge block
		// the command; an already invalid graph can still take a connection that adds no new
		// issue.
		var currentGraph = workspace.CaptureFocusGraph();
		var currentValidation =
			RootedFocusGraphValidator.Validate(currentGraph);

		var connectionId =
			_connection.Id.Value;
		var proposedEdge =
			new FocusGraphEdge(
				fromFocus.Id.Value,
				toFocus.Id.Value,
				connectionId,
				_connection.MergeOffset);

		// Nodes, root and timeline end are reused unchanged; only the edge list differs from the
		// current graph.
		var proposedGraph = new RootedFocusGraph(
			currentGraph.RootFocusId,
			currentGraph.TimelineEnd,
			currentGraph.Nodes,
			currentGraph.Edges.Append(proposedEdge));

		var proposedValidation =
			RootedFocusGraphValidator.Validate(proposedGraph);

		// Except depends on issue equality and also drops duplicate issues from the result.
		var introducedIssues =
			proposedValidation.Issues
				.Except(currentValidation.Issues)
				.ToList();

		if (introducedIssues.Count > 0)
		{
			string description =
				FocusGraphIssueDescriber.Describe(
					introducedIssues,
					focusId =>
						workspace.FindFocus(
							FocusId.FromGuid(focusId))?.Concept);

			throw new HighLevelValidateException(
				$"Connecting these focuses: {description}");
		}
	}

	protected override void PopulateCommands()
	{
		// Nested groups mutate the connection collections stored inside the
		// (now isolated) source and target focuses -- no hand-wired inverses.
		AddCommand(new IdentityAddCommand<FocusConnect>(
			() => ResolveFocus(_resolveWorkspace(), _fromFocusId)
				.Outgoing,
			[_connection]));

		AddCommand(new IdentityAddCommand<FocusConnect>(
			() => ResolveFocus(_resolveWorkspace(), _toFocusId).Incoming,
			[_connection]));
	}

	// Live resolution: the isolated shadow's focus objects differ.
	private static Focus ResolveFocus(
		WorkspaceManager workspace, FocusId focusId) =>
		workspace.FindFocus(focusId)
		?? throw new HighLevelValidateException(
			"The focus is not in the workspace.");

	private static bool IsReachableFromRoot(
		WorkspaceManager workspace, FocusId focusId)
	{
		// With no root set, reachability is not enforced and every source passes.
		if (workspace.RootFocusId is not { } rootFocusId)
			return true;

		var focusesById = workspace.FocusesById();
		var reached = new HashSet<Guid>();
		var stack = new Stack<Guid>();
		// Iterative depth-first walk along outgoing connections, starting at the root.
		stack.Push(rootFocusId.Value);

		while (stack.Count > 0)
		{
			var currentId = stack.Pop();
			// A false Add means the id was already visited, which keeps cycles from looping
			// forever.
			if (!reached.Add(currentId))
				continue;

			if (currentId == focusId.Value)
				return true;

			// Ids with no focus in the map are skipped; if the root itself is missing, the walk
			// ends and returns false.
			if (!focusesById.TryGetValue(currentId, out var current))
				continue;

			foreach (var connection in current.Outgoing.Items)
				stack.Push(connection.ToId.Value);
		}

		return false;
	}
}
