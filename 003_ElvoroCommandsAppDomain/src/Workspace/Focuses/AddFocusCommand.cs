/*
 * Places one or more focuses into a lane as a group command. The focuses and lane are both
 * supplied lazily. When a library resolver is given, admission rejects focuses whose scene data
 * the library does not own. Population queues a segment add followed by an auto-expand for each
 * focus, and keeps the segment add so RemovedOnUndo can report what undo removed.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

internal sealed class AddFocusCommand : GroupCommand
{
	private readonly int? _dropIndex;
	private readonly Func<LibraryManager>? _resolveLibrary;
	private readonly Func<Lane> _resolveLane;
	private readonly Func<IReadOnlyList<Focus>> _resolveFocuses;
	private SegmentAddCommand<Focus>? _segmentAddCommand;

	/// <summary>
	/// This stays empty until PopulateCommands has created the segment add command.
	/// </summary>
	public IReadOnlyList<Focus> RemovedOnUndo => _segmentAddCommand?.RemovedOnUndo ?? [];

	public AddFocusCommand(
		Func<Lane> resolveLane,
		IReadOnlyList<Focus> focuses,
		int? dropIndex = null,
		Func<LibraryManager>? resolveLibrary = null,
		Func<WorkspaceManager>? resolveWorkspace = null,
		IReadOnlyList<SceneId>? seedSceneDataIds = null)
		: this(
			resolveLane,
			() => focuses,
			dropIndex,
			resolveLibrary,
			resolveWorkspace,
			seedSceneDataIds)
	{
	}

	public AddFocusCommand(
		Func<Lane> resolveLane,
		Func<IReadOnlyList<Focus>> resolveFocuses,
		int? dropIndex = null,
		Func<LibraryManager>? resolveLibrary = null,
		Func<WorkspaceManager>? resolveWorkspace = null,
		IReadOnlyList<SceneId>? seedSceneDataIds = null)
	{
		_resolveLane = resolveLane;
		_resolveFocuses = resolveFocuses;
		_dropIndex = dropIndex;
		_resolveLibrary = resolveLibrary;
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		_resolveLane();
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		// Without a library resolver the ownership check is skipped entirely.
		if (_resolveLibrary is null)
		{
			return;
		}

		LibraryManager library = _resolveLibrary();
		// Scene data shared by several scenes or focuses is checked once, keyed by its Id.
		foreach (SceneData sceneData in _resolveFocuses()
			.SelectMany(focus => focus.Scenes.Items)
			.Select(scene => scene.Scene.Data)
			.DistinctBy(sceneData => sceneData.Id))
		{
			if (library.FindSceneData(sceneData.Id) is null)
			{
				throw new HighLevelValidateException("A workspace focus can only place scene data already owned by the Library.");
			}
		}
	}

	protected override Command CreateShadowCommand()
	{
		// Only the lane is cloned; the focuses resolver is shared with the shadow command.
		Lane newLane = _resolveLane().CloneShallow();

		return new AddFocusCommand(() => newLane, _resolveFocuses, _dropIndex, _resolveLibrary);
	}

	protected override void PopulateCommands()
	{
		_segmentAddCommand = new SegmentAddCommand<Focus>(
			() => _resolveLane().Focuses,
			_resolveFocuses,
			dropIndex: _dropIndex);
		AddCommand(_segmentAddCommand);

		// _resolveFocuses is called again here, so each expand targets an id from the same list
		// the segment add placed, provided the resolver returns stable ids.
		foreach (Focus focus in _resolveFocuses())
		{
			AddCommand(new AutoExpandFocusCommand(_resolveLane, focus.Id));
		}
	}
}
