/*
 * Replaces, inside a library clone, each folder on the path from a top-level folder down to a
 * given folder with its CloneShallow result, so the target and its ancestors below the root become
 * distinct objects in the clone. Each public Isolate method checks the target, then walks the
 * root's direct child folders and asks a recursive Clone...Path helper for a rebuilt branch. The
 * first non-null branch is swapped into the root's Items and the walk stops. The root itself is
 * edited in place, not cloned. An id that matches no folder leaves the library unchanged.
 */
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

internal static class RecycleShadowFolderIsolation
{
	public static void IsolateAssetFolder(LibraryManager libraryClone, AssetFolderId folderId)
	{
		var folder = libraryClone.FindAssetFolder(folderId);
		if (folder is null) return;

		// RootFor picks the root by the folder's Kind. A root target returns early because there
		// is no path above it to clone.
		var root = libraryClone.RootFor(folder.Kind);
		if (root.Id == folderId) return;

		foreach (var candidate in root.Items.Items.OfType<AssetFolder>())
		{
			var replacement = CloneAssetPath(candidate, folderId);
			if (replacement is null) continue;
			root.Items.Replace(candidate, replacement);
			// Only the first branch that contains the target is replaced, and later siblings are
			// not searched.
			return;
		}
	}

	public static void IsolateTagFolder(LibraryManager libraryClone, TagFolderId folderId)
	{
		// There is no lookup or root check here. Each top-level entry is tried, and a target that
		// is itself a top-level folder is replaced by its own shallow clone.
		foreach (var candidate in libraryClone.Tags.Items)
		{
			var replacement = CloneTagPath(candidate, folderId);
			if (replacement is null) continue;
			libraryClone.Tags.Replace(candidate, replacement);
			return;
		}
	}

	public static void IsolateTraitKeyFolder(LibraryManager libraryClone, TraitKeyFolderId folderId)
	{
		var folder = libraryClone.FindTraitKeyFolder(folderId);
		if (folder is null) return;
		// The trait root is never isolated itself.
		if (folder.Id == libraryClone.TraitRoot.Id) return;

		foreach (var candidate in libraryClone.TraitRoot.Items.Items.OfType<TraitKeyFolder>())
		{
			var replacement = CloneTraitKeyPath(candidate, folderId);
			if (replacement is null) continue;
			libraryClone.TraitRoot.Items.Replace(candidate, replacement);
			return;
		}
	}

	public static void IsolateSceneFolder(LibraryManager libraryClone, SceneFolderId folderId)
	{
		var folder = libraryClone.FindSceneFolder(folderId);
		if (folder is null) return;

		// None of the three scene position roots is isolated itself.
		if (folder.Id == libraryClone.StoryScenePosition.Id ||
		    folder.Id == libraryClone.OffScreenScenePosition.Id ||
		    folder.Id == libraryClone.PotentialScenePosition.Id)
			return;

		// Roots are tried in this order, and the search stops at the first root whose branch held
		// the target.
		if (IsolateSceneFolderInRoot(libraryClone.StoryScenePosition, folderId)) return;
		if (IsolateSceneFolderInRoot(libraryClone.OffScreenScenePosition, folderId)) return;
		IsolateSceneFolderInRoot(libraryClone.PotentialScenePosition, folderId);
	}

	/// <summary>
	/// Returns true once one direct child of root has been replaced with a cloned path, and false
	/// when no child branch contains the target.
	/// </summary>
	private static bool IsolateSceneFolderInRoot(SceneFolder root, SceneFolderId folderId)
	{
		foreach (var candidate in root.Items.Items.OfType<SceneFolder>())
		{
			var replacement = CloneScenePath(candidate, folderId);
			if (replacement is null) continue;
			root.Items.Replace(candidate, replacement);
			return true;
		}

		return false;
	}

	public static void IsolateBackgroundNoteFolder(LibraryManager libraryClone, BackgroundNoteFolderId folderId)
	{
		var folder = libraryClone.FindBackgroundNoteFolder(folderId);
		if (folder is null) return;
		// The background note root is never isolated itself.
		if (folder.Id == libraryClone.BackgroundNoteRoot.Id) return;

		foreach (var candidate in libraryClone.BackgroundNoteRoot.Items.Items.OfType<BackgroundNoteFolder>())
		{
			var replacement = CloneBackgroundNotePath(candidate, folderId);
			if (replacement is null) continue;
			libraryClone.BackgroundNoteRoot.Items.Replace(candidate, replacement);
			return;
		}
	}

	/// <summary>
	/// Returns null when the target is not at or below folder. Otherwise it returns a shallow clone
	/// of folder whose Items have the one child on the path swapped for that child's cloned path.
	/// Example: if A holds B and B is the target, CloneTagPath(A) yields A' holding B', where B' is
	/// B's shallow clone.
	/// </summary>
	private static TagFolder? CloneTagPath(TagFolder folder, TagFolderId destinationId)
	{
		if (folder.Id == destinationId)
			return (TagFolder)folder.CloneShallow();

		foreach (var candidate in folder.Items.Items.OfType<TagFolder>())
		{
			var replacement = CloneTagPath(candidate, destinationId);
			if (replacement is null) continue;

			// The clone is made only after a child branch is found, so folders off the path are
			// never cloned.
			var cloned = (TagFolder)folder.CloneShallow();
			cloned.Items.Replace(candidate, replacement);
			return cloned;
		}

		return null;
	}

	/// <summary>
	/// Same path cloning as CloneTagPath, for asset folders and without the cast.
	/// </summary>
	private static AssetFolder? CloneAssetPath(AssetFolder folder, AssetFolderId destinationId)
	{
		if (folder.Id == destinationId)
			return folder.CloneShallow();

		foreach (var candidate in folder.Items.Items.OfType<AssetFolder>())
		{
			var replacement = CloneAssetPath(candidate, destinationId);
			if (replacement is null) continue;

			var cloned = folder.CloneShallow();
			cloned.Items.Replace(candidate, replacement);
			return cloned;
		}

		return null;
	}

	/// <summary>
	/// Same path cloning, for trait key folders.
	/// </summary>
	private static TraitKeyFolder? CloneTraitKeyPath(TraitKeyFolder folder, TraitKeyFolderId destinationId)
	{
		if (folder.Id == destinationId)
			return folder.CloneShallow();

		foreach (var candidate in folder.Items.Items.OfType<TraitKeyFolder>())
		{
			var replacement = CloneTraitKeyPath(candidate, destinationId);
			if (replacement is null) continue;

			var cloned = folder.CloneShallow();
			cloned.Items.Replace(candidate, replacement);
			return cloned;
		}

		return null;
	}

	/// <summary>
	/// Same path cloning, for scene folders, and is called once per scene root.
	/// </summary>
	private static SceneFolder? CloneScenePath(SceneFolder folder, SceneFolderId destinationId)
	{
		if (folder.Id == destinationId)
			return folder.CloneShallow();

		foreach (var candidate in folder.Items.Items.OfType<SceneFolder>())
		{
			var replacement = CloneScenePath(candidate, destinationId);
			if (replacement is null) continue;

			var cloned = folder.CloneShallow();
			cloned.Items.Replace(candidate, replacement);
			return cloned;
		}

		return null;
	}

	/// <summary>
	/// Same path cloning, for background note folders.
	/// </summary>
	private static BackgroundNoteFolder? CloneBackgroundNotePath(BackgroundNoteFolder folder, BackgroundNoteFolderId destinationId)
	{
		if (folder.Id == destinationId)
			return folder.CloneShallow();

		foreach (var candidate in folder.Items.Items.OfType<BackgroundNoteFolder>())
		{
			var replacement = CloneBackgroundNotePath(candidate, destinationId);
			if (replacement is null) continue;

			var cloned = folder.CloneShallow();
			cloned.Items.Replace(candidate, replacement);
			return cloned;
		}

		return null;
	}
}
