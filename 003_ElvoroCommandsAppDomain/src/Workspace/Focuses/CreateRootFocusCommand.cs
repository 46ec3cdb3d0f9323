using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Library;
using Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Creates the first root narrative focus as one complete initial setup:
/// places a <see cref="Focus"/> in a lane and assigns it to the single
/// workspace root slot.
/// </summary>
public sealed class CreateRootFocusCommand : GroupCommand
{
	private readonly Func<WorkspaceManager> _resolveWorkspace;

	private readonly Func<LibraryManager>? _resolveLibrary;

	private readonly LaneId _laneId;

	/// <summary>
	/// The focus is created by this command rather than taken from the workspace.
	/// </summary>
	[CreationOwned]
	private readonly Focus _focus;

	public CreateRootFocusCommand(
		WorkspaceManager workspace,
		Lane lane,
		Focus focus,
		LibraryManager? library = null)
		: this(
			  () => workspace,
			  library is null ? null : () => library,
			  lane.Id,
			  focus)
	{ }

	private CreateRootFocusCommand(
		Func<WorkspaceManager> resolveWorkspace,
		Func<LibraryManager>? resolveLibrary,
		LaneId laneId,
		Focus focus)
	{
		_resolveWorkspace = resolveWorkspace;
		_resolveLibrary = resolveLibrary;
		_laneId = laneId;
		_focus = focus;
	}

	public FocusId RootFocusId => _focus.Id;

	/// <summary>
	/// The scene data the root focus references, for callers that must
	/// populate their rendering cache after execution.
	/// </summary>
	public IReadOnlyList<SceneData> CreatedSceneData =>
		_focus.Scenes.Items
			.Select(scene => scene.Scene.Data)
			.DistinctBy(sceneData => sceneData.Id)
			.ToList();

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();

		var workspace = _resolveWorkspace();

		if (_focus.Type == FocusType.Choice)
			throw new HighLevelValidateException(
				"The story root cannot be a Choice focus.");

		// Both checks are needed: a workspace could hold focuses without a root, and this command
		// must be the first focus of all.
		if (workspace.RootFocusId is not null
			|| workspace.GetAllFocuses().Count > 0)
			throw new HighLevelValidateException(
				"A workspace root can only be created in an empty focus graph.");

		// The root must end exactly at TimelineEnd; starting at 10 with length 90 fits only a
		// timeline ending at 100.
		if (_focus.Start + _focus.Length != workspace.TimelineEnd)
			throw new HighLevelValidateException(
				"The initial root focus must span through the workspace timeline end.");
	}

	protected override Command CreateShadowCommand()
	{
		// Private deep workspace snapshot; the shared library is not isolated.
		var workspaceClone = _resolveWorkspace().CloneDeep();
		// Unlike the connect command, the whole workspace is deep-cloned, since a lane may be
		// created and the root slot set.
		var focusClone = _focus.CloneShallow();

		return new CreateRootFocusCommand(
			() => workspaceClone,
			_resolveLibrary,
			_laneId,
			focusClone);
	}

	protected override void PopulateCommands()
	{
		// EnsureLane runs when the nested command resolves its target, so a missing lane is
		// created only at execution.
		AddCommand(new AddFocusCommand(
			() => _resolveWorkspace().Lanes.EnsureLane(_laneId),
			() => [_focus.CloneShallow()],
			null,
			_resolveLibrary));

		// Root assignment follows the add, since the focus must already be in the workspace to be
		// assigned by id.
		AddCommand(new AssignInitialRootFocusCommand(
			_resolveWorkspace,
			_focus.Id));
	}
}
