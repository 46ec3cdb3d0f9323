/*
 * Finds every reference to a set of tag ids and either counts those references or yields commands
 * that remove them. The references it looks at are beat tags, tag shifts and consequences in
 * scenes, consequences on focus connectors, scene point-of-view characters, relationship seeds on
 * library tags, and map location points. Each yielding method has a counting twin that applies the
 * same match tests, so a total can be shown before scrubbing. The commands are built lazily by
 * iterators, and nothing changes until the caller runs them. The target ids are turned into one
 * HashSet up front and passed down.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Library.Tags.Defaults;
using DefaultTags = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Commands.AppDomain.Library.Tags.Relationships;
using Elvoro.Commands.AppDomain.Map;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Beats.Tags;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Library.Tags;

public static class WorkspaceTagReferenceScrub
{
	public static IEnumerable<Command> BuildScrubCommands(WorkspaceManager workspace, IReadOnlyCollection<TagId> tagIds)
	{
		// A caller's HashSet is reused as is, and any other collection is copied into a new one.
		// That makes Contains cheap and merges duplicate ids.
		var targets = tagIds as HashSet<TagId> ?? [.. tagIds];
		foreach (var command in ScrubSceneReferences(workspace.GetAllSceneData(), targets))
			yield return command;
		foreach (var command in ScrubFocusConnectorReferences(workspace.GetAllFocusesIncludingBackground(), targets))
			yield return command;
	}

	/// <summary>
	/// Yields at most one command per connector, covering every consequence on it whose
	/// SubjectTagIds holds any target. Consequences are removed by id.
	/// </summary>
	private static IEnumerable<Command> ScrubFocusConnectorReferences(IEnumerable<Focus> focuses, HashSet<TagId> targets)
	{
		foreach (var focus in focuses)
		{
			foreach (var connector in focus.Outgoing.Items)
			{
				// The lambda returns this exact list object rather than reading
				// connector.Consequences again when the command runs.
				var capturedConnectorConsequences = connector.Consequences;
				var consequenceIds = capturedConnectorConsequences.Items
					.Where(consequence => consequence.SubjectTagIds.Any(targets.Contains))
					.Select(consequence => consequence.Id.Value)
					.ToList();
				// Connectors with no match yield nothing, so no empty commands are made.
				if (consequenceIds.Count > 0)
					yield return new IdentityRemoveCommand<ConsequenceData>(() => capturedConnectorConsequences, consequenceIds);
			}
		}
	}
	/// <summary>
	/// Counts consequences, not commands. A connector with two matching consequences adds 2 here
	/// but yields one command.
	/// </summary>
	private static int CountFocusConnectorReferences(IEnumerable<Focus> focuses, HashSet<TagId> targets)
	{
		return focuses.SelectMany(focus => focus.Outgoing.Items)
			.Sum(connector => connector.Consequences.Items.Count(consequence => consequence.SubjectTagIds.Any(targets.Contains)));
	}

	private static IEnumerable<Command> ScrubSceneReferences(IEnumerable<SceneData> scenes, HashSet<TagId> targets)
	{
		foreach (var scene in scenes)
		{
			foreach (var beat in scene.Beats.Items)
			{
				// The beat instance is captured so that both commands for this beat act on the
				// same object.
				var capturedBeat = beat;
				var tagsToRemove = beat.Tags.Items
					.Where(tag => targets.Contains(tag.Id))
					.Select(tag => tag.Id)
					.ToList();
				if (tagsToRemove.Count > 0)
					yield return new RemoveBeatTagCommand(() => capturedBeat, tagsToRemove);

				// A shift matches when its own TagId or its optional TargetTagId is a target. For
				// example, a shift with TagId A and TargetTagId B is removed for targets {B}.
				var shiftIds = beat.Shifts.Items
					.Where(shift => targets.Contains(shift.TagId) || (shift.TargetTagId is TagId targetTagId && targets.Contains(targetTagId)))
					.Select(shift => shift.Id.Value)
					.ToList();
				if (shiftIds.Count > 0)
					yield return new IdentityRemoveCommand<TagShift>(() => capturedBeat.Shifts, shiftIds);
			}

			var capturedSceneConsequences = scene.Consequences;
			var consequenceIds = capturedSceneConsequences.Items
				.Where(consequence => consequence.SubjectTagIds.Any(targets.Contains))
				.Select(consequence => consequence.Id.Value)
				.ToList();
			if (consequenceIds.Count > 0)
				yield return new IdentityRemoveCommand<ConsequenceData>(() => capturedSceneConsequences, consequenceIds);
		}
	}

	/// <summary>
	/// Uses the same tests as ScrubSceneReferences. Changing one without the other makes the count
	/// disagree with what is removed.
	/// </summary>
	private static int CountSceneReferences(IEnumerable<SceneData> scenes, HashSet<TagId> targets)
	{
		var count = 0;
		foreach (var scene in scenes)
		{
			foreach (var beat in scene.Beats.Items)
			{
				count += beat.Tags.Items.Count(tag => targets.Contains(tag.Id));
				count += beat.Shifts.Items.Count(shift => targets.Contains(shift.TagId) || (shift.TargetTagId is TagId targetTagId && targets.Contains(targetTagId)));
			}
			count += scene.Consequences.Items.Count(consequence => consequence.SubjectTagIds.Any(targets.Contains));
		}
		return count;
	}

	/// <summary>
	/// Counts only scene and focus-connector references; point-of-view counts are added by the
	/// multi-workspace overload.
	/// </summary>
	public static int CountReferences(WorkspaceManager workspace, IReadOnlyCollection<TagId> tagIds)
	{
		var targets = tagIds as HashSet<TagId> ?? [.. tagIds];
		return CountSceneReferences(workspace.GetAllSceneData(), targets)
			+ CountFocusConnectorReferences(workspace.GetAllFocusesIncludingBackground(), targets);
	}

	/// <summary>
	/// Order of output: per workspace, scene and connector scrubs, then point-of-view resets; then
	/// recycled scenes, then scenes and focuses held by the undo registry, then relationship seeds,
	/// then map points.
	/// </summary>
	public static IEnumerable<Command> BuildScrubCommands(
		IEnumerable<WorkspaceManager> workspaces,
		LibraryManager library,
		MapManager? map,
		IReadOnlyCollection<TagId> tagIds,
		RecycleBin? recycle = null,
		IUndoHistoryRegistry? registry = null)
	{
		var targets = tagIds as HashSet<TagId> ?? [.. tagIds];
		// One resolver is shared by every point-of-view command. Their predicate tests whether a
		// tag id resolves, through it, to a CharacterTag.
		var definitions = new LibraryDefinitionResolver(library, recycle, registry);
		foreach (var workspace in workspaces)
		{
			// targets is already a HashSet here, so the inner overload reuses it instead of
			// copying.
			foreach (var command in BuildScrubCommands(workspace, targets))
				yield return command;
			foreach (var scene in workspace.GetAllSceneData())
			{
				// A scene whose point-of-view character is a target gets its point of view set to
				// TagId.None.
				if (!targets.Contains(scene.PovCharacterId))
					continue;
				var capturedScene = scene;
				yield return new SetScenePovCommand(() => capturedScene, TagId.None, tagId => definitions.FindTag(tagId) is DefaultTags.CharacterTag);
			}
		}
		if (recycle is not null)
		{
			// Materialised because the list is walked twice: once for scrubbing and once for
			// point-of-view resets.
			var recycleScenes = RecycledSceneDataScan.AllSceneData(recycle).ToList();
			foreach (var command in ScrubSceneReferences(recycleScenes, targets))
				yield return command;
			foreach (var scene in recycleScenes)
			{
				if (!targets.Contains(scene.PovCharacterId))
					continue;
				var capturedScene = scene;
				yield return new SetScenePovCommand(() => capturedScene, TagId.None, tagId => definitions.FindTag(tagId) is DefaultTags.CharacterTag);
			}
		}
		if (registry is not null)
		{
			// Scenes and focuses held by the undo history are scrubbed as well, so instances the
			// registry has captured also lose the references.
			var capturedScenes = registry.EnumerateCapturedInstances<SceneData>().ToList();
			foreach (var command in ScrubSceneReferences(capturedScenes, targets))
				yield return command;
			foreach (var scene in capturedScenes)
			{
				if (!targets.Contains(scene.PovCharacterId))
					continue;
				var capturedScene = scene;
				yield return new SetScenePovCommand(() => capturedScene, TagId.None, tagId => definitions.FindTag(tagId) is DefaultTags.CharacterTag);
			}
			foreach (var command in ScrubFocusConnectorReferences(registry.EnumerateCapturedInstances<Focus>(), targets))
				yield return command;
		}
		foreach (var command in BuildRelationshipSeedScrubCommands(library, targets, recycle))
			yield return command;
		if (map is not null)
		{
			// All matching points are collected first and removed by a single command.
			var points = map.GetAllPoints().Where(point => targets.Contains(point.LocationTagId)).ToList();
			if (points.Count > 0)
				yield return new LocationPointRemoveCommand(map, points);
		}
	}

	/// <summary>
	/// Applies the same tests as the matching BuildScrubCommands. Each affected point of view adds
	/// 1, so a scene whose point of view is a target and that has one matching beat tag counts 2.
	/// </summary>
	public static int CountReferences(
		IEnumerable<WorkspaceManager> workspaces,
		LibraryManager library,
		MapManager? map,
		IReadOnlyCollection<TagId> tagIds,
		RecycleBin? recycle = null,
		IUndoHistoryRegistry? registry = null)
	{
		var targets = tagIds as HashSet<TagId> ?? [.. tagIds];
		var count = 0;
		foreach (var workspace in workspaces)
		{
			count += CountReferences(workspace, targets);
			count += workspace.GetAllSceneData().Count(scene => targets.Contains(scene.PovCharacterId));
		}
		if (recycle is not null)
		{
			var recycleScenes = RecycledSceneDataScan.AllSceneData(recycle).ToList();
			count += CountSceneReferences(recycleScenes, targets);
			count += recycleScenes.Count(scene => targets.Contains(scene.PovCharacterId));
		}
		if (registry is not null)
		{
			var capturedScenes = registry.EnumerateCapturedInstances<SceneData>().ToList();
			count += CountSceneReferences(capturedScenes, targets);
			count += capturedScenes.Count(scene => targets.Contains(scene.PovCharacterId));
			count += CountFocusConnectorReferences(registry.EnumerateCapturedInstances<Focus>(), targets);
		}
		count += CountRelationshipSeedReferences(library, targets, recycle);
		if (map is not null)
			count += map.GetAllPoints().Count(point => targets.Contains(point.LocationTagId));
		return count;
	}

	private static IEnumerable<Command> BuildRelationshipSeedScrubCommands(LibraryManager library, HashSet<TagId> targets, RecycleBin? recycle = null)
	{
		foreach (var tag in AllTags(library, recycle))
		{
			var capturedTag = tag;
			// Seeds store a raw TargetTagId, so each one is compared with target.Value by scanning
			// the target set. The command receives the whole target set.
			if (tag.RelationshipStarts.Any(seed => targets.Any(target => target.Value == seed.TargetTagId)))
				yield return new RemoveTagRelationshipSeedsCommand(() => capturedTag, targets);
		}
	}

	private static int CountRelationshipSeedReferences(LibraryManager library, HashSet<TagId> targets, RecycleBin? recycle = null)
	{
		// Counts matching seeds, so a tag with three matching seeds adds 3 but yields one command.
		return AllTags(library, recycle).Sum(tag => tag.RelationshipStarts.Count(seed => targets.Any(target => target.Value == seed.TargetTagId)));
	}

	private static IEnumerable<BaseTag> AllTags(LibraryManager library, RecycleBin? recycle)
	{
		// DistinctBy keeps the first tag seen for each Id, so a tag that the resolver returns more
		// than once is scanned only once.
		return new LibraryDefinitionResolver(library, recycle, null).AllTags().DistinctBy(tag => tag.Id);
	}
}
