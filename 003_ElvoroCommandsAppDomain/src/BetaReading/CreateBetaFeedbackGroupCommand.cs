/*
 * Adds a named feedback group with an id supplied by the caller, as an undoable command.
 * ValidateResolution rejects an empty id, an id already in use, a blank name, the reserved name
 * "No group", and any name the manager reports as taken. Execution creates the group and undo
 * deletes it by the same id.
 */
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

/// <summary>Adds a reader-coded question-set directory entry. The feedback count for
/// the group is intentionally computed from entries' stable group IDs, so renaming or
/// deleting a directory entry never needs to rewrite either Beta workspace.</summary>
public sealed class CreateBetaFeedbackGroupCommand(
    Func<BetaFeedbackManager> resolveManager,
    Guid groupId,
    string name)
        : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager = resolveManager;
    private readonly Guid _groupId = groupId;
    private readonly string _name = name;

    public override string DisplayLabel => "Create feedback group";

    public CreateBetaFeedbackGroupCommand(
        BetaFeedbackManager manager,
        Guid groupId,
        string name)
        : this(() => manager, groupId, name)
    {
    }

    protected override void ValidateResolution()
    {
        var manager = _resolveManager();
        if (_groupId == Guid.Empty)
            throw new HighLevelValidateException("A feedback group needs its own identity.");
        if (manager.Groups.Any(group => group.Id == _groupId))
            throw new HighLevelValidateException("That feedback group already exists.");
        if (string.IsNullOrWhiteSpace(_name))
            throw new HighLevelValidateException("Give the group a name.");
        // The check trims the name and ignores case, so " no GROUP " is rejected the same way as
        // "No group".
        if (string.Equals(_name.Trim(), "No group",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new HighLevelValidateException("'No group' is reserved for feedback with no group.");
        }

        // HasGroupNamed receives the untrimmed name, while the error message shows the trimmed
        // form.
        if (manager.HasGroupNamed(_name))
            throw new HighLevelValidateException($"A feedback group named '{_name.Trim()}' already exists.");
    }

    /// <summary>
    /// Validation has already ruled out an existing group with this id, so creation always has
    /// something to do.
    /// </summary>
    protected override bool HasWork() => true;

    protected override void DoExecute()
        => _resolveManager().CreateGroup(_name, _groupId);

    /// <summary>
    /// Undo deletes by id alone. This relies on validation having required an id that is non-empty
    /// and not already used by another group.
    /// </summary>
    protected override void DoUndo()
        => _resolveManager().DeleteGroup(_groupId);

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(EntityKinds.BetaFeedback,
            ChangeAspects.Structure);

    protected override Command CreateShadowCommand()
    {
        // The clone is resolved once and captured, so the shadow command's resolver keeps
        // returning the same clone.
        var clone = _resolveManager().CloneShallow();
        return new CreateBetaFeedbackGroupCommand(() => clone, _groupId, _name);
    }
}
