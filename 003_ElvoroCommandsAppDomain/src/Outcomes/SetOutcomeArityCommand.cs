/*
 * Changes how many subjects an outcome requires, and restores the old count on undo. Admission
 * scans the consequences of every scene and focus connector and counts those of this outcome that
 * would have too few subject tags. It refuses the change when any exist, unless invalid usages
 * were allowed. Admission also records the current count, which HasWork compares against and
 * DoUndo restores. A shadow copy runs against a deep-copied registry but shares the scene and
 * connector resolvers.
 */
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Outcomes;

public class SetOutcomeArityCommand : Command
{
    private readonly Func<OutcomeRegistry> _resolveRegistry;
    private readonly Func<IEnumerable<SceneData>> _resolveAllScenes;
    private readonly Func<IEnumerable<FocusConnect>> _resolveAllConnectors;
    private readonly OutcomeId _keyId;
    private readonly int _newRequiredSubjectCount;

    /// <summary>
    /// When true, admission goes ahead even if consequences would be left with fewer subject tags
    /// than the new count requires.
    /// </summary>
    private readonly bool _allowInvalidUsages;
    /// <summary>
    /// Set in ValidateAdmission and 0 until then, so HasWork and DoUndo depend on admission having
    /// run first.
    /// </summary>
    private int _originalRequiredSubjectCount;

    public SetOutcomeArityCommand(
        Func<OutcomeRegistry> resolveRegistry,
        Func<IEnumerable<SceneData>> resolveAllScenes,
        Func<IEnumerable<FocusConnect>> resolveAllConnectors,
        OutcomeId keyId,
        int newRequiredSubjectCount,
        bool allowInvalidUsages = false)
    {
        _resolveRegistry = resolveRegistry;
        _resolveAllScenes = resolveAllScenes;
        _resolveAllConnectors = resolveAllConnectors;
        _keyId = keyId;
        _newRequiredSubjectCount = newRequiredSubjectCount;
        _allowInvalidUsages = allowInvalidUsages;
    }

    public SetOutcomeArityCommand(
        OutcomeRegistry registry,
        IEnumerable<SceneData> allScenes,
        IEnumerable<FocusConnect> allConnectors,
        Outcome key,
        int newRequiredSubjectCount)
        : this(() => registry, () => allScenes, () => allConnectors, key.Id, newRequiredSubjectCount)
    {
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        ResolveOutcome();
        if (_newRequiredSubjectCount < 0)
            throw new HighLevelValidateException($"An outcome must require at least {0} subject.");
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var outcome = ResolveOutcome();
        // Lowering the count never produces invalid usages. Raising it counts each consequence of
        // this outcome whose tag list is shorter than the new count.
        int invalid = _resolveAllScenes().SelectMany(s => s.Consequences.Items)
            .Concat(_resolveAllConnectors().SelectMany(c => c.Consequences.Items))
            .Count(IsInvalidUsage);
        if (invalid > 0 && !_allowInvalidUsages)
            throw new HighLevelValidateException(
                $"Cannot change outcome subject count: {invalid} existing consequence(s) would become invalid.");

        // Recorded only after the check passes, so a refused change leaves the earlier recorded
        // value in place.
        _originalRequiredSubjectCount = outcome.RequiredSubjectCount;
    }

    protected override bool HasWork() => _originalRequiredSubjectCount != _newRequiredSubjectCount;

    protected override void DoExecute() => ResolveOutcome().SetRequiredSubjectCount(_newRequiredSubjectCount);

    protected override void DoUndo() => ResolveOutcome().SetRequiredSubjectCount(_originalRequiredSubjectCount);

    protected override Command CreateShadowCommand()
    {
        var registryClone = _resolveRegistry().CloneDeep();
        return new SetOutcomeArityCommand(() => registryClone, _resolveAllScenes, _resolveAllConnectors, _keyId,
            _newRequiredSubjectCount, _allowInvalidUsages);
    }

    private bool IsInvalidUsage(ConsequenceData consequence)
    {
        // Consequences tied to other outcomes never count. For example, with a new count of 3, a
        // consequence of this outcome with 2 subject tags is invalid and one with 3 is not.
        if (consequence.OutcomeId != _keyId)
            return false;
        return consequence.SubjectTagIds.Count < _newRequiredSubjectCount;
    }

    private Outcome ResolveOutcome() => _resolveRegistry().Keys.Get(_keyId.Value);

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(CommandChangeScope.ForEntity<Outcome>(), ChangeAspects.Content);

    public override string DisplayLabel => "Set outcome subject count";
}
