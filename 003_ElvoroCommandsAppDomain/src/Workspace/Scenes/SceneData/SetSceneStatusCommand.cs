/*
 * Changes a scene's status and clears its draft-status nudge dismissal in the same step. Both old
 * values are captured in ValidateAdmission, before HasWork and DoExecute use them. Undo puts back
 * both the old status and the old dismissal flag. The shadow command runs on a deep clone of the
 * scene.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

public class SetSceneStatusCommand : Command
{
	private readonly Func<Items.Scenes.Data.SceneData> _scene;
	private readonly SceneStatus _newStatus;
	private SceneStatus _original;
	/// <summary>
	/// This is kept only for undo, since execute always writes false.
	/// </summary>
	private bool _originalNudgeDismissed;

	public SetSceneStatusCommand(Func<Items.Scenes.Data.SceneData> resolveScene, SceneStatus newStatus)
	{
		_scene = resolveScene;
		_newStatus = newStatus;
	}

	public SetSceneStatusCommand(Items.Scenes.Data.SceneData scene, SceneStatus newStatus)
		: this(() => scene, newStatus)
	{
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		// Both values are read here, so undo restores exactly what existed before this command
		// ran.
		var scene = _scene();
		_original = scene.Status;
		_originalNudgeDismissed = scene.DraftStatusNudgeDismissed;
	}

	/// <summary>
	/// Only the status is compared. Re-selecting the current status does nothing, so the dismissal
	/// flag is not cleared in that case.
	/// </summary>
	protected override bool HasWork() => _original != _newStatus;

	protected override Command CreateShadowCommand()
	{
		var clone = _scene().CloneDeep();
		// The shadow instance captures its originals from the clone when its own admission runs.
		return new SetSceneStatusCommand(() => clone, _newStatus);
	}

	protected override void DoExecute()
	{
		var s = _scene();
		s.Status = _newStatus;
		// Any explicit status assignment clears the nudge dismissal.
		s.DraftStatusNudgeDismissed = false;
	}

	protected override void DoUndo()
	{
		var s = _scene();
		s.Status = _original;
		// Restore the pre-execute dismissal so undo doesn't accidentally
		// resurface (or un-resurface) the nudge against the wrong state.
		s.DraftStatusNudgeDismissed = _originalNudgeDismissed;
	}
}
