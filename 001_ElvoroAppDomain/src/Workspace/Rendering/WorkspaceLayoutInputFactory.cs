/*
 * Builds the layout input for a workspace together with the metadata lists that describe each
 * focus, scene, timestamp and connector. Story lanes are built first and then background lanes,
 * and both append to the same focus and scene lists. Connectors are collected only from story
 * lanes. The connectors are then turned into gap inputs that give the source focus end and the
 * target focus start, which WorkspaceGapPolicy uses to produce reason-card anchors and entry gap
 * requirements. Timestamps get their index ranges per area from the workspace and are reduced to
 * id, start and length for the layout input.
 */
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.Geometry;
using Elvoro.VisualCore.Workspace;

namespace Elvoro.AppDomain.Workspace.Rendering;

public static class WorkspaceLayoutInputFactory
{
	public static WorkspaceLayoutInputResult Build(WorkspaceManager workspace)
	{
		ArgumentNullException.ThrowIfNull(workspace);

		var focusById = workspace.FocusesById();
		// Only story lanes are counted, so a background focus is recorded as having incoming
		// connectors only when a story focus points to it.
		var incomingByFocus = IncomingConnectorCensus(
			workspace.Lanes.Items);
		var focuses = new List<WorkspaceFocusMetadata>();
		var scenes = new List<WorkspaceSceneMetadata>();
		var connectors = new List<WorkspaceConnectorMetadata>();

		var lanes = BuildLanes(
			workspace.Lanes.Items,
			focusById,
			incomingByFocus,
			WorkspaceTimestampArea.Story,
			captureConnectors: true,
			focuses,
			scenes,
			connectors);
		var backgroundLanes = BuildLanes(
			workspace.BackgroundLanes.Items,
			focusById,
			incomingByFocus,
			WorkspaceTimestampArea.Background,
			captureConnectors: false,
			focuses,
			scenes,
			connectors);

		var timestamps = new List<WorkspaceTimestampMetadata>(
			workspace.Timestamps.Items.Count);
		foreach (var timestamp in workspace.Timestamps.Items)
			timestamps.Add(BuildTimestamp(
				timestamp,
				workspace,
				WorkspaceTimestampArea.Story));

		var backgroundTimestamps =
			new List<WorkspaceTimestampMetadata>(
				workspace.BackgroundTimestamps.Items.Count);
		foreach (var timestamp in workspace.BackgroundTimestamps.Items)
			backgroundTimestamps.Add(BuildTimestamp(
				timestamp,
				workspace,
				WorkspaceTimestampArea.Background));

		// Story timestamps come first, then background ones, matching the order of the two
		// separate lists.
		var allTimestamps =
			new List<WorkspaceTimestampMetadata>(
				timestamps.Count + backgroundTimestamps.Count);
		allTimestamps.AddRange(timestamps);
		allTimestamps.AddRange(backgroundTimestamps);
		// This uses the story connectors gathered during BuildLanes, so it must run after both
		// BuildLanes calls.
		var connectorGapInputs = ConnectorGapInputs(connectors, focusById);
		var anchors = WorkspaceGapPolicy.ReasonCardGapAnchors(
			connectorGapInputs);
		var entryRequirements = WorkspaceGapPolicy.TargetEntryGapRequirements(
			connectorGapInputs);

		var input = new WorkspaceLayoutInput(
			lanes,
			backgroundLanes,
			timestamps.ConvertAll(ToTimestampInput),
			backgroundTimestamps.ConvertAll(ToTimestampInput),
			anchors)
		{
			TargetEntryGapRequirements = entryRequirements
		};
		return new WorkspaceLayoutInputResult(
			input,
			focuses,
			scenes,
			allTimestamps,
			connectors);
	}

	/// <summary>
	/// Counts outgoing connectors by target id. For example, two focuses that each point to focus F
	/// give counts[F] = 2. Each connector counts on its own, so a repeated link is counted twice. A
	/// focus with no incoming connectors has no entry in the result.
	/// </summary>
	private static Dictionary<Guid, int> IncomingConnectorCensus(
		IReadOnlyList<Lane> storyLanes)
	{
		var counts = new Dictionary<Guid, int>();

		foreach (var lane in storyLanes)
		{
			foreach (var focus in lane.Focuses.Items)
			{
				foreach (var connector in focus.Outgoing.Items)
				{
					counts[connector.ToId.Value] =
						counts.GetValueOrDefault(
							connector.ToId.Value) + 1;
				}
			}
		}

		return counts;
	}

	private static List<WorkspaceConnectorGapInput> ConnectorGapInputs(
		List<WorkspaceConnectorMetadata> connectors,
		IReadOnlyDictionary<Guid, Focus> focusById)
	{
		// The gap runs from where the source focus ends to where the target focus begins. A source
		// with Start 4 and Length 3 ends at 7, so a target with Start 10 gives a span from 7 to
		// 10.
		return connectors.ConvertAll(connector =>
		{
			var source = focusById[connector.FromFocusId];
			var target = focusById[connector.ToFocusId];

			return new WorkspaceConnectorGapInput(
				connector.ToFocusId,
				connector.MergeIndex,
				source.Start + source.Length,
				target.Start);
		});
	}

	private static List<WorkspaceLaneInput> BuildLanes(
		IReadOnlyList<Lane> laneRows,
		IReadOnlyDictionary<Guid, Focus> focusById,
		IReadOnlyDictionary<Guid, int> incomingByFocus,
		WorkspaceTimestampArea area,
		bool captureConnectors,
		List<WorkspaceFocusMetadata> focuses,
		List<WorkspaceSceneMetadata> scenes,
		List<WorkspaceConnectorMetadata> connectors)
	{
		var lanes = new List<WorkspaceLaneInput>(laneRows.Count);

		// laneIndex is the position within this area's list, so background lanes are numbered from
		// 0 again.
		for (var laneIndex = 0; laneIndex < laneRows.Count; laneIndex++)
			lanes.Add(BuildLane(
				laneRows[laneIndex],
				focusById,
				incomingByFocus,
				area,
				laneIndex,
				captureConnectors,
				focuses,
				scenes,
				connectors));

		return lanes;
	}

	private static WorkspaceLaneInput BuildLane(
		Lane lane,
		IReadOnlyDictionary<Guid, Focus> focusById,
		IReadOnlyDictionary<Guid, int> incomingByFocus,
		WorkspaceTimestampArea area,
		int laneIndex,
		bool captureConnectors,
		List<WorkspaceFocusMetadata> focuses,
		List<WorkspaceSceneMetadata> scenes,
		List<WorkspaceConnectorMetadata> connectors)
	{
		var laneFocuses = new List<WorkspaceFocusInput>(
			lane.Focuses.Items.Count);

		foreach (var focus in lane.Focuses.Items)
		{
			var focusScenes = new List<WorkspaceSceneInput>(
				focus.Scenes.Items.Count);

			// Each scene goes into two places: the layout input for this focus, and the shared
			// metadata list tagged with its area.
			foreach (var scene in focus.Scenes.Items)
			{
				focusScenes.Add(
					new WorkspaceSceneInput(
						scene.Id.Value,
						scene.Start,
						scene.Length));
				scenes.Add(new WorkspaceSceneMetadata(
					scene.Id.Value,
					scene.Scene.Data.Id.Value,
					focus.Id.Value,
					area,
					scene.Start,
					scene.Length,
					scene.Scene.Color.Highlight,
					scene.Scene.Color.BodyColor,
					scene.Scene.Data.OnScreen));
			}

			laneFocuses.Add(
				new WorkspaceFocusInput(
					focus.Id.Value,
					focus.Start,
					focus.Length,
					focusScenes,
					focus.Outgoing.Items.Count)
				{
					IncomingConnectorCount =
						incomingByFocus.GetValueOrDefault(
							focus.Id.Value)
				});

			// Only Choice focuses are marked as accepting. Such a focus records the source of its
			// first incoming connector, or null if it has none.
			var accepting =
				focus.Type == FocusType.Choice;

			focuses.Add(new WorkspaceFocusMetadata(
				focus.Id.Value,
				area,
				laneIndex,
				focus.Start,
				focus.Length,
				accepting,
				accepting
					? focus.Incoming.Items.FirstOrDefault()
						?.FromId.Value
					: null,
				focus.Concept,
				focus.Color.BodyColor));

			// This follows the metadata Add, so a focus's connectors come right after that focus
			// in creation order.
			if (captureConnectors)
				AddConnectors(focus, focusById, connectors);
		}

		return new WorkspaceLaneInput(
			lane.Id.Value,
			lane.Length,
			laneFocuses);
	}

	private static void AddConnectors(
		Focus focus,
		IReadOnlyDictionary<Guid, Focus> focusById,
		List<WorkspaceConnectorMetadata> connectors)
	{
		var outgoingCount = focus.Outgoing.Items.Count;

		// index and outgoingCount give each connector its position among its source focus's
		// outgoing connectors, for example 1 of 3.
		for (var index = 0; index < outgoingCount; index++)
		{
			var connector = focus.Outgoing.Items[index];
			var target = ResolveTarget(connector, focusById);

			connectors.Add(new WorkspaceConnectorMetadata(
				connector.Id.Value,
				focus.Id.Value,
				target.Id.Value,
				MergeIndex: connector.MergeIndexIn(target),
				index,
				outgoingCount,
				connector.ConnectReason,
				FromFocusBodyColor: focus.Color.BodyColor,
				TargetFocusBodyColor: target.Color.BodyColor,
				Consequences: connector.Consequences.Items));
		}
	}

	/// <summary>
	/// Fails fast with the connector and target ids when the target is not in the workspace's focus
	/// map, rather than failing later in ConnectorGapInputs.
	/// </summary>
	private static Focus ResolveTarget(
		FocusConnect connection,
		IReadOnlyDictionary<Guid, Focus> focusById)
	{
		if (!focusById.TryGetValue(connection.ToId.Value, out var target))
			throw new InvalidOperationException(
				$"Connector '{connection.Id.Value}' targets focus '{connection.ToId.Value}', which is not in the workspace.");

		return target;
	}

	private static WorkspaceTimestampMetadata BuildTimestamp(
		Timestamp timestamp,
		WorkspaceManager workspace,
		WorkspaceTimestampArea area)
	{
		// The range comes from the workspace and depends on the area, so the same timestamp may
		// get different ranges in the story and background areas.
		var range =
			workspace.GetTimestampIndexRange(timestamp, area);

		return new WorkspaceTimestampMetadata(
			timestamp.Id.Value,
			area,
			range.Start,
			range.Length,
			timestamp.Text,
			timestamp.Color.BodyColor);
	}

	/// <summary>
	/// Removes the text and color, keeping only the id and index range that the layout needs.
	/// </summary>
	private static WorkspaceTimestampInput ToTimestampInput(
		WorkspaceTimestampMetadata metadata)
	{
		return new WorkspaceTimestampInput(
			metadata.TimestampId,
			metadata.StartIndex,
			metadata.LengthIndex);
	}
}
