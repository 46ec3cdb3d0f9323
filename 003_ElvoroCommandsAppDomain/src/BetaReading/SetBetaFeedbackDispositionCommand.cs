/*
 * Sets the triage state of one beta-feedback item, identified by a disposition key, as an undoable
 * command. Admission reads the current triage into _previous. HasWork compares it with the new
 * value, and undo writes it back, so admission must come before HasWork and undo.
 */
namespace Elvoro.Commands.AppDomain.BetaReading;

using System;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

public sealed class SetBetaFeedbackDispositionCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly BetaFeedbackDispositionKey _key;
    private readonly BetaFeedbackTriage _next;
    /// <summary>
    /// Holds None until admission replaces it with the triage actually stored for the key.
    /// </summary>
    private BetaFeedbackTriage _previous;

    public SetBetaFeedbackDispositionCommand(
        Func<BetaFeedbackManager> resolveManager,
        BetaFeedbackDispositionKey key,
        BetaFeedbackTriage triage)
    {
        _resolveManager = resolveManager;
        _key = key;
        _next = triage;
        _previous = BetaFeedbackTriage.None;
    }

    public override string DisplayLabel => "Set feedback status";

    /// <summary>
    /// Disposition-only forms wrap the disposition in a triage whose second value is an empty
    /// string.
    /// </summary>
    public SetBetaFeedbackDispositionCommand(
        Func<BetaFeedbackManager> resolveManager,
        BetaFeedbackDispositionKey key,
        BetaFeedbackDisposition disposition)
        : this(resolveManager, key, new BetaFeedbackTriage(disposition, string.Empty))
    {
    }

    public SetBetaFeedbackDispositionCommand(
        BetaFeedbackManager manager,
        BetaFeedbackDispositionKey key,
        BetaFeedbackDisposition disposition)
        : this(() => manager, key, new BetaFeedbackTriage(disposition, string.Empty))
    {
    }

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        return new SetBetaFeedbackDispositionCommand(() => clone, _key, _next);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _previous = _resolveManager().TriageFor(_key);
    }

    /// <summary>
    /// Uses the triage type's != operator, so setting the value that is already stored does
    /// nothing.
    /// </summary>
    protected override bool HasWork() => _previous != _next;

    protected override void DoExecute() => _resolveManager().SetTriage(_key, _next);

    /// <summary>
    /// Undo restores exactly the triage read at admission.
    /// </summary>
    protected override void DoUndo() => _resolveManager().SetTriage(_key, _previous);

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BetaFeedback, ChangeAspects.Content);
}
