/*
 * Creates or replaces a beta-reader question by id and keeps enough state to reverse either case.
 * Validation checks the prompt and scope rules before anything runs. Execute records the
 * question's list index and whatever SetReaderQuestion hands back. Undo then removes a question
 * that did not exist before, or restores the replaced one at its old index. Build creates the
 * question value used both by HasWork and by execute.
 */
namespace Elvoro.Commands.AppDomain.BetaReading;

using System;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

public sealed class SetBetaReaderQuestionCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly Guid _questionId;
    private readonly string? _prompt;
    private readonly BetaReaderQuestionScope _scope;
    private readonly string? _scopeLevelKey;
    private readonly Guid _scopeTargetId;
    /// <summary>
    /// Question displaced by execute. It is null when the id was new.
    /// </summary>
    private BetaReaderQuestion? _replaced;
    /// <summary>
    /// Stays at -1 until execute records the question's position.
    /// </summary>
    private int _replacedIndex;

    public SetBetaReaderQuestionCommand(
        Func<BetaFeedbackManager> resolveManager,
        Guid questionId,
        string? prompt,
        BetaReaderQuestionScope scope,
        string? scopeLevelKey,
        Guid scopeTargetId)
    {
        _resolveManager = resolveManager;
        _questionId = questionId;
        _prompt = prompt;
        _scope = scope;
        _scopeLevelKey = scopeLevelKey;
        _scopeTargetId = scopeTargetId;
        _replacedIndex = -1;
    }

    public override string DisplayLabel => "Write reader question";

    public SetBetaReaderQuestionCommand(
        BetaFeedbackManager manager,
        Guid questionId,
        string? prompt,
        BetaReaderQuestionScope scope,
        string? scopeLevelKey,
        Guid scopeTargetId)
        : this(() => manager, questionId, prompt, scope, scopeLevelKey, scopeTargetId)
    {
    }

    protected override void ValidateResolution()
    {
        // Rules by scope. WholeStory needs no level key and an empty target. Every other scope
        // needs a non-blank level key. Target additionally needs a non-empty target id, and Level
        // needs an empty one.
        if (_questionId == Guid.Empty)
        {
            throw new HighLevelValidateException("A question needs its own identity.");
        }
        if (_prompt is null)
        {
            throw new HighLevelValidateException("A question needs a prompt, even an unfinished one.");
        }
        if (_scope == BetaReaderQuestionScope.WholeStory)
        {
            // For WholeStory, an empty string counts the same as null, so a key of "" passes while
            // "ch" is rejected.
            if (!string.IsNullOrEmpty(_scopeLevelKey) || _scopeTargetId != Guid.Empty)
            {
                throw new HighLevelValidateException("A whole-story question is asked outside every level.");
            }
            return;
        }
        if (string.IsNullOrWhiteSpace(_scopeLevelKey))
        {
            throw new HighLevelValidateException("Choose where this question is asked.");
        }
        if (_scope == BetaReaderQuestionScope.Target && _scopeTargetId == Guid.Empty)
        {
            throw new HighLevelValidateException("Choose which part of the story this question is asked on.");
        }
        if (_scope == BetaReaderQuestionScope.Level && _scopeTargetId != Guid.Empty)
        {
            throw new HighLevelValidateException("A level question is asked on every target of that level.");
        }
    }

    /// <summary>
    /// Looks for the stored question with this id and compares it to a freshly built one with !=.
    /// When none is stored, FirstOrDefault yields null, which differs from the built value, so a
    /// new id always has work.
    /// </summary>
    protected override bool HasWork() =>
        _resolveManager().ReaderQuestions.FirstOrDefault(candidate =>
            candidate.Id == _questionId) != Build();

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        // The index is captured before the set, so undo can put a replaced question back at the
        // same position.
        _replacedIndex = manager.IndexOfReaderQuestion(_questionId);
        _replaced = manager.SetReaderQuestion(Build());
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // A null result means the question was newly added, so undo removes it instead of
        // restoring it.
        if (_replaced is null)
        {
            manager.RemoveReaderQuestion(_questionId);
            return;
        }
        manager.RestoreReaderQuestion(_replaced, _replacedIndex);
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BetaFeedback, ChangeAspects.Content);

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        return new SetBetaReaderQuestionCommand(() => clone, _questionId, _prompt, _scope, _scopeLevelKey, _scopeTargetId);
    }

    /// <summary>
    /// The null-forgiving on _prompt relies on validation having already rejected a null prompt.
    /// </summary>
    private BetaReaderQuestion Build() =>
        new(_questionId, _prompt!, _scope, _scopeLevelKey, _scopeTargetId);
}
