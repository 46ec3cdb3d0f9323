/*
 * Changes which character is a scene's point of view. The current POV is captured in
 * ValidateAdmission, and both HasWork and DoUndo rely on it, so admission must run first.
 * ValidateResolution calls the caller's delegate to reject tags that are not characters. The
 * shadow command works on a deep clone of the scene and reuses the same delegate.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

/// <summary>
/// Sets a scene's <see cref="Items.Scenes.Data.SceneData.PovCharacterId"/>.
/// Validation requires the target tag be character-kind (or <see cref="TagId.None"/> to clear).
/// </summary>
public class SetScenePovCommand : Command
{
	private readonly Func<Items.Scenes.Data.SceneData> _scene;
	private readonly TagId _newPovId;
	private readonly Func<TagId, bool> _characterExists;
	/// <summary>
	/// This holds the default TagId until ValidateAdmission fills it.
	/// </summary>
	private TagId _original;

	public SetScenePovCommand(Func<Items.Scenes.Data.SceneData> resolveScene, TagId newPovId, Func<TagId, bool> characterExists)
	{
		_scene = resolveScene;
		_newPovId = newPovId;
		// A null delegate is rejected here, because ValidateResolution would otherwise fail later
		// when it calls it.
		_characterExists = characterExists ?? throw new ArgumentNullException(nameof(characterExists));
	}

	public SetScenePovCommand(Items.Scenes.Data.SceneData scene, TagId newPovId, Func<TagId, bool> characterExists)
		: this(() => scene, newPovId, characterExists)
	{
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		// The value is read before execute, so undo can restore it and HasWork can compare against
		// it.
		_original = _scene().PovCharacterId;
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		// TagId.None skips the delegate entirely, which allows clearing the POV. Any other id must
		// make the delegate return true.
		if (_newPovId != TagId.None && !_characterExists(_newPovId))
		{
			throw new HighLevelValidateException("Cannot set a scene's POV to a tag that is not a character.");
		}
	}

	/// <summary>
	/// Choosing the POV the scene already has reports no work.
	/// </summary>
	protected override bool HasWork() => _original != _newPovId;

	protected override Command CreateShadowCommand()
	{
		var clone = _scene().CloneDeep();
		// The clone gets its own command instance, and that instance captures its original POV
		// from the clone during its own admission.
		return new SetScenePovCommand(() => clone, _newPovId, _characterExists);
	}

	protected override void DoExecute()
	{
		_scene().PovCharacterId = _newPovId;
	}

	protected override void DoUndo()
	{
		_scene().PovCharacterId = _original;
	}
}
