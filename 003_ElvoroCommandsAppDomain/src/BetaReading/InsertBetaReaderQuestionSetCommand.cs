/*
 * Inserts a batch of beta-reader questions as a group command. PopulateCommands adds one
 * SetBetaReaderQuestionCommand per question and passes each child the same manager resolver plus
 * that question's id, prompt and scope fields.
 */
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;

namespace Elvoro.Commands.AppDomain.BetaReading;

/// <summary>Inserts all questions from a question-set file as one undoable operation.</summary>
public sealed class InsertBetaReaderQuestionSetCommand : GroupCommand
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly IReadOnlyList<BetaReaderQuestion> _questions;

    public InsertBetaReaderQuestionSetCommand(
        Func<BetaFeedbackManager> resolveManager,
        IReadOnlyList<BetaReaderQuestion> questions)
    {
        _resolveManager = resolveManager;
        _questions = questions;
    }

    public override string DisplayLabel => "Insert question set";

    public InsertBetaReaderQuestionSetCommand(
        BetaFeedbackManager manager,
        IReadOnlyList<BetaReaderQuestion> questions)
        : this(() => manager, questions)
    {
    }

    protected override Command CreateShadowCommand()
    {
        // The clone is resolved once here, and the shadow's child commands all share it through
        // the captured resolver.
        var clone = _resolveManager().CloneShallow();
        return new InsertBetaReaderQuestionSetCommand(() => clone, _questions);
    }

    /// <summary>
    /// Child commands follow list order, and an empty list adds none.
    /// </summary>
    protected override void PopulateCommands()
    {
        foreach (var question in _questions)
        {
            // The resolver is passed rather than a resolved manager, so each child resolves the
            // manager itself, which in a shadow command is the shared clone.
            AddCommand(new SetBetaReaderQuestionCommand(
                _resolveManager, question.Id, question.Prompt,
                question.Scope, question.ScopeLevelKey, question.ScopeTargetId));
        }
    }
}
