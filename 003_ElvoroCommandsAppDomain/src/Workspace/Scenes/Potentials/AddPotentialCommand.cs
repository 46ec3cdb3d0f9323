/*
 * Attaches one scene as a PotentialScene to another scene's Potentials list, and removes that
 * entry on undo. The owner is looked up through PotentialSceneResolver, which also receives the
 * optional recycle-bin resolver. The potential scene is looked up only in the library. HasWork
 * admits the change only when both scenes exist and differ, the owner is eligible, the potential
 * scene sits in the library's potential root, it has no potentials of its own, and nothing else
 * references it. The PotentialScene wrapper is created on the first execute and then kept, so redo
 * reinserts the same instance and undo removes it by reference.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials;

public sealed class AddPotentialCommand : Command
{
	private readonly Func<LibraryManager> _resolveLibrary;
	private readonly SceneId _ownerSceneDataId;
	private readonly SceneId _potentialSceneDataId;
	/// <summary>
	/// When null, DoExecute appends to the end of the owner's Potentials. Otherwise the wrapper is
	/// inserted at this index.
	/// </summary>
	private readonly int? _addIndex;
	/// <summary>
	/// Optional. It is forwarded to every owner lookup. When it is null, the shadow command is
	/// built without a recycle resolver too.
	/// </summary>
	private readonly Func<RecycleBin>? _resolveRecycle;
	/// <summary>
	/// Stays null until the first DoExecute, unless the internal constructor supplied it. Once set,
	/// it is never replaced, so redo and undo keep working on one instance.
	/// </summary>
	[CreationOwned]
	private PotentialScene? _potential;

	public AddPotentialCommand(
		Func<LibraryManager> resolveLibrary,
		SceneId ownerSceneDataId,
		SceneId potentialSceneDataId,
		int? addIndex = null,
		Func<RecycleBin>? resolveRecycle = null)
		: this(resolveLibrary, ownerSceneDataId, potentialSceneDataId, null, addIndex,
			resolveRecycle)
	{
	}

	/// <summary>
	/// Lets a caller hand in an existing PotentialScene, so execute inserts that object instead of
	/// wrapping the scene again.
	/// </summary>
	internal AddPotentialCommand(
		Func<LibraryManager> resolveLibrary,
		SceneId ownerSceneDataId,
		SceneId potentialSceneDataId,
		PotentialScene? potential,
		int? addIndex,
		Func<RecycleBin>? resolveRecycle = null)
	{
		_resolveLibrary = resolveLibrary;
		_ownerSceneDataId = ownerSceneDataId;
		_potentialSceneDataId = potentialSceneDataId;
		_potential = potential;
		_addIndex = addIndex;
		_resolveRecycle = resolveRecycle;
	}

	/// <summary>
	/// Reads the captured wrapper. Before the first execute it is null unless one was given at
	/// construction, and the ! operator does not change that.
	/// </summary>
	public PotentialScene Potential => _potential!;

	public override string DisplayLabel => "Add potential";

	protected override bool HasWork()
	{
		var library = _resolveLibrary();
		var owner = PotentialSceneResolver.Resolve(library, _resolveRecycle, _ownerSceneDataId);
		var potentialScene = library.FindSceneData(_potentialSceneDataId);
		// The Count == 0 check means a scene that already owns potentials cannot itself become a
		// potential. For example, if scene B lists C, then adding B under A reports no work.
		return owner is not null
			&& potentialScene is not null
			&& owner.Id != potentialScene.Id
			&& PotentialSceneResolver.IsEligibleOwner(library, _resolveRecycle, owner.Id)
			&& PotentialSceneResolver.IsInPotentialRoot(library.PotentialScenePosition, potentialScene.Id)
			&& potentialScene.Potentials.Items.Count == 0
			&& !PotentialSceneResolver.IsReferenced(library, _resolveRecycle, potentialScene.Id);
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		// Only the owner is re-checked here. The potential scene is checked by HasWork alone.
		if (PotentialSceneResolver.Resolve(_resolveLibrary(), _resolveRecycle, _ownerSceneDataId) is null)
		{
			throw new HighLevelValidateException(
				"The relationship owner is no longer filed in the Library."
			);
		}
	}

	protected override Command CreateShadowCommand()
	{
		// The shadow command runs against a shallow clone of the library in which both scene ids
		// are isolated, so a trial run does not touch the live library.
		var libraryClone = _resolveLibrary().CloneShallow();
		SceneRootShadowIsolation.IsolateForShadow(
			libraryClone, new[] { _ownerSceneDataId, _potentialSceneDataId });
		// A recycle clone is made only when a recycle resolver was given. Otherwise the shadow
		// command also gets null.
		var recycleClone = _resolveRecycle is null
			? null
			: PotentialSceneResolver.CloneRecycleForShadow(_resolveRecycle(), _ownerSceneDataId);

		// This goes through the public constructor, so the shadow command starts with no wrapper
		// and builds its own on its first execute.
		return new AddPotentialCommand(
			() => libraryClone,
			_ownerSceneDataId,
			_potentialSceneDataId,
			_addIndex,
			recycleClone is null ? null : () => recycleClone
		);
	}

	protected override void DoExecute()
	{
		var library = _resolveLibrary();
		var owner = PotentialSceneResolver.Resolve(library, _resolveRecycle, _ownerSceneDataId);
		var potentialScene = library.FindSceneData(_potentialSceneDataId);
		// The ??= keeps redo from creating a second wrapper. The ! operator relies on HasWork
		// having found the potential scene.
		_potential ??= new PotentialScene(potentialScene!);
		// With _addIndex 0, the potential becomes the owner's first entry. With null, it becomes
		// the last.
		if (_addIndex is { } index)
		{
			owner!.Potentials.Insert(index, _potential);
		}
		else
		{
			owner!.Potentials.Add(_potential);
		}
	}

	protected override void DoUndo()
	{
		// Undo before any execute, with no wrapper passed in, throws here instead of removing
		// nothing.
		var potential = _potential ?? throw new InvalidOperationException(
			"Potential was not captured.");
		var resolved = _resolveLibrary();
		var owner = PotentialSceneResolver.Resolve(resolved, _resolveRecycle, _ownerSceneDataId)
			?? throw new HighLevelValidateException(
				"The relationship owner is no longer filed in the Library.");
		// The entry is removed by the captured instance, so whatever position it has reached, this
		// exact object is the one taken out.
		owner.Potentials.Remove(potential);
	}
}
