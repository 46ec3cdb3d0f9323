namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public sealed partial class MoveFocusToNewLaneCommand
{
    /// <summary>
    /// The source lane is looked up by id on every call, so the shadow resolves it inside its own
    /// workspace clone.
    /// </summary>
    private Managers.Lane ResolveSource() => _resolveWorkspace().Lanes.GetById(_sourceLaneId.Value);
}
