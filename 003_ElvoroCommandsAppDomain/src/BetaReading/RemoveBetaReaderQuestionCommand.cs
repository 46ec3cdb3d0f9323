/*
 * Removes one reader question from the manager and puts it back at its former position on undo.
 * DoExecute records the question object and its index just before removing it, so undo depends on
 * an earlier execute. HasWork reports work only while a question with this id exists.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class RemoveBetaReaderQuestionCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly Guid _questionId;
    private BetaReaderQuestion _removed;
    /// <summary>
    /// Stays -1 until DoExecute runs, then holds the index IndexOfReaderQuestion reported at
    /// removal.
    /// </summary>
    private int _removedIndex = -1;

    public RemoveBetaReaderQuestionCommand(Func<BetaFeedbackManager> resolveManager, Guid questionId)
    {
        _resolveManager = resolveManager;
        _questionId = questionId;
    }

    public override string DisplayLabel => "Remove reader question";

    /// <summary>
    /// Overload for a fixed manager; the resolver it builds always returns that same instance.
    /// </summary>
    public RemoveBetaReaderQuestionCommand(BetaFeedbackManager manager, Guid questionId)
        : this(() => manager, questionId)
    {
    }

    protected override void ValidateResolution()
    {
        // Only the empty id is rejected here; whether the question exists is decided later by
        // HasWork.
        if (_questionId == Guid.Empty)
            throw new HighLevelValidateException("Choose a question to remove.");
    }
    protected override bool HasWork() => _resolveManager().ReaderQuestions.Any(existing => existing.Id == _questionId);

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        // Index and object are read before removal, because they cannot be looked up afterwards.
        _removedIndex = manager.IndexOfReaderQuestion(_questionId);
        _removed = manager.ReaderQuestions.FirstOrDefault(existing => existing.Id == _questionId);
        manager.RemoveReaderQuestion(_questionId);
    }
    protected override void DoUndo()
    {
        // Null when DoExecute found no matching question, which makes undo do nothing.
        if (_removed == null) return;
        _resolveManager().RestoreReaderQuestion(_removed, _removedIndex);
    }

    /// <summary>
    /// Reports only Metadata, unlike the receipt removals, which also report Content.
    /// </summary>
    public override Elvoro.Core.CommandCore.Invalidation.ChangeSet DescribeChanges() =>
        Elvoro.Core.CommandCore.Invalidation.ChangeSet.Create(Elvoro.Core.CommandCore.Invalidation.EntityKinds.BetaFeedback, Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Metadata);

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        return new RemoveBetaReaderQuestionCommand(() => clone, _questionId);
    }
}
