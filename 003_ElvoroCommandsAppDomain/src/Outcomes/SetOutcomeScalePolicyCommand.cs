/*
 * Sets an outcome's numeric scale policy and rewrites the scale of each affected consequence to
 * match. Admission records the outcome's current policy and walks every scene and focus connector
 * consequence track. For each consequence that changes, it stores the track, the original record
 * and a replacement record. Execute swaps in the replacements and then sets the policy; undo
 * restores the policy and swaps the originals back in reverse order. A shadow copy runs on a
 * deep-copied registry, deep-copied scenes and shallow-copied connectors.
 */
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Outcomes;

public class SetOutcomeScalePolicyCommand : Command
{
    private readonly Func<OutcomeRegistry> _resolveRegistry;
    private readonly Func<IEnumerable<SceneData>> _resolveAllScenes;
    private readonly Func<IEnumerable<FocusConnect>> _resolveAllConnectors;
    private readonly OutcomeId _outcomeId;
    private readonly OutcomeScalePolicy _scalePolicy;
    /// <summary>
    /// Per-consequence values used instead of the default when Required fills a missing scale. A
    /// null map becomes an empty one.
    /// </summary>
    private readonly IReadOnlyDictionary<ConsequenceId, double> _requiredScaleOverrides;
    /// <summary>
    /// Filled during admission and reused by both execute and undo. Entries come from scenes first,
    /// then connectors, each in track order.
    /// </summary>
    private readonly List<ConsequenceRewrite> _rewrites = [];

    private readonly double _requiredScaleDefault;
    private OutcomeScalePolicy _originalScalePolicy;

    /// <summary>
    /// Number of consequences that the last admission found needing a scale rewrite.
    /// </summary>
    public int RewrittenConsequenceCount => _rewrites.Count;

    public SetOutcomeScalePolicyCommand(
        Func<OutcomeRegistry> resolveRegistry,
        Func<IEnumerable<SceneData>> resolveAllScenes,
        Func<IEnumerable<FocusConnect>> resolveAllConnectors,
        OutcomeId outcomeId,
        OutcomeScalePolicy newScalePolicy,
        double requiredScaleDefault = 0,
        IReadOnlyDictionary<ConsequenceId, double>? requiredScaleOverrides = null)
    {
        _resolveRegistry = resolveRegistry;
        _resolveAllScenes = resolveAllScenes;
        _resolveAllConnectors = resolveAllConnectors;
        _outcomeId = outcomeId;
        _scalePolicy = newScalePolicy;
        _requiredScaleDefault = requiredScaleDefault;
        _requiredScaleOverrides = requiredScaleOverrides ?? new Dictionary<ConsequenceId, double>();
    }

    public SetOutcomeScalePolicyCommand(
        OutcomeRegistry registry,
        IEnumerable<SceneData> allScenes,
        IEnumerable<FocusConnect> allConnectors,
        Outcome outcome,
        OutcomeScalePolicy newScalePolicy)
        : this(() => registry, () => allScenes, () => allConnectors, outcome.Id, newScalePolicy)
    {
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        // Rejects values cast from integers that name no OutcomeScalePolicy member.
        if (!Enum.IsDefined(_scalePolicy))
            throw new HighLevelValidateException("The selected numeric policy is not valid.");
        // Rejects NaN and both infinities, because this default can be written into consequence
        // scales.
        if (!double.IsFinite(_requiredScaleDefault))
            throw new HighLevelValidateException("The required numeric default must be finite.");

        ResolveOutcome();
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _originalScalePolicy = ResolveOutcome().ScalePolicy;

        // Cleared first so that running admission again does not add the same rewrites twice.
        _rewrites.Clear();
        foreach (var scene in _resolveAllScenes())
            CaptureRewrites(scene.Consequences);
        foreach (var connector in _resolveAllConnectors())
            CaptureRewrites(connector.Consequences);
    }

    /// <summary>
    /// There is work even when the policy is unchanged if scales disagree with it. For example, the
    /// policy is already Required but a consequence still has a null scale.
    /// </summary>
    protected override bool HasWork() => _originalScalePolicy != _scalePolicy || _rewrites.Count > 0;

    protected override void DoExecute()
    {
        foreach (var rewrite in _rewrites)
            rewrite.Track.Replace(rewrite.Original, rewrite.Replacement);
        ResolveOutcome().SetScalePolicy(_scalePolicy);
    }

    protected override void DoUndo()
    {
        ResolveOutcome().SetScalePolicy(_originalScalePolicy);
        // Reverse order mirrors execute, so each replacement is swapped back to its original in
        // the opposite sequence.
        foreach (var rewrite in _rewrites.AsEnumerable().Reverse())
            rewrite.Track.Replace(rewrite.Replacement, rewrite.Original);
    }

    protected override Command CreateShadowCommand()
    {
        var registryClone = _resolveRegistry().CloneDeep();
        // Scenes are copied with CloneDeep and connectors with CloneShallow, and the shadow
        // resolves these lists instead of the live ones.
        var sceneClones = _resolveAllScenes().Select(scene => scene.CloneDeep()).ToList();
        var connectorClones = _resolveAllConnectors().Select(connector => connector.CloneShallow()).ToList();
        return new SetOutcomeScalePolicyCommand(() => registryClone, () => sceneClones, () => connectorClones,
            _outcomeId, _scalePolicy, _requiredScaleDefault, _requiredScaleOverrides);
    }

    private void CaptureRewrites(IdentityTrack<ConsequenceData> track)
    {
        foreach (ConsequenceData consequence in track.Items)
        {
            if (consequence.OutcomeId != _outcomeId)
                continue;

            // Disabled clears every scale; Required fills only missing scales, keeping
            // existing ones; any other policy leaves the scale as is. For example, under
            // Required with default 1 and no override, a null scale becomes 1 while 2.5 stays
            // 2.5.
            var scale = _scalePolicy switch
            {
                OutcomeScalePolicy.Disabled => (double?)null,
                OutcomeScalePolicy.Required when consequence.Scale is null =>
                    _requiredScaleOverrides.TryGetValue(consequence.Id, out double specificDefault)
                        ? specificDefault
                        : _requiredScaleDefault,
                _ => consequence.Scale
            };
            // Nullable comparison treats two nulls as equal, so a consequence whose scale already
            // matches gets no rewrite, including a null scale under Disabled.
            if (scale == consequence.Scale)
                continue;

            // The replacement keeps the id, outcome, subject tags and text, and changes only the
            // scale.
            _rewrites.Add(new ConsequenceRewrite(track, consequence,
                new ConsequenceData(consequence.Id, consequence.OutcomeId, consequence.SubjectTagIds, scale,
                    consequence.Text)));
        }
    }

    private Outcome ResolveOutcome() => _resolveRegistry().Keys.Get(_outcomeId.Value);

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(CommandChangeScope.ForEntity<Outcome>(), ChangeAspects.Content);

    public override string DisplayLabel => "Set outcome numeric policy";

    /// <summary>
    /// Keeps the track together with both records so that execute and undo can swap in either
    /// direction.
    /// </summary>
    private sealed record ConsequenceRewrite(
        IdentityTrack<ConsequenceData> Track,
        ConsequenceData Original,
        ConsequenceData Replacement);
}
