/*
 * Renames one feedback group and restores its earlier name on undo. ValidateAdmission looks up the
 * group and keeps its current name. HasWork compares that name with the trimmed new name, and
 * DoUndo writes it back. DoExecute and DoUndo both treat a false result from RenameGroup as the
 * group being gone and throw.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class RenameBetaFeedbackGroupCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly Guid _groupId;
    private readonly string _newName;
    /// <summary>
    /// Empty until ValidateAdmission stores the group's name at that time.
    /// </summary>
    private string _oldName;

    public RenameBetaFeedbackGroupCommand(
        Func<BetaFeedbackManager> resolveManager,
        Guid groupId,
        string newName)
    {
        _resolveManager = resolveManager;
        _groupId = groupId;
        _newName = newName;
        _oldName = string.Empty;
    }

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        return new RenameBetaFeedbackGroupCommand(() => clone, _groupId, _newName);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // A missing group throws here, before any change is made.
        var group = _resolveManager().Groups.FirstOrDefault(candidate => candidate.Id == _groupId)
            ?? throw new InvalidOperationException($"Feedback group {_groupId:D} was not found.");
        _oldName = group.Name;
    }

    /// <summary>
    /// Ordinal comparison, so a case-only change such as "notes" to "Notes" counts as work, while
    /// only added spaces do not: old "Notes" and new " Notes " gives false.
    /// </summary>
    protected override bool HasWork() => !string.Equals(_oldName, _newName.Trim(), StringComparison.Ordinal);

    protected override void DoExecute()
    {
        if (!_resolveManager().RenameGroup(_groupId, _newName))
            throw new InvalidOperationException($"Feedback group {_groupId:D} was not found.");
    }

    protected override void DoUndo()
    {
        // Undo needs the same group id to still exist; if it was deleted meanwhile, undo throws
        // instead of silently skipping.
        if (!_resolveManager().RenameGroup(_groupId, _oldName))
            throw new InvalidOperationException($"Feedback group {_groupId:D} was not found while undoing rename.");
    }
    public override Elvoro.Core.CommandCore.Invalidation.ChangeSet DescribeChanges() =>
        Elvoro.Core.CommandCore.Invalidation.ChangeSet.Create(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.BetaFeedback,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Content);
}
