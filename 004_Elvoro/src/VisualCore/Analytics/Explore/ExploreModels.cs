namespace Elvoro.VisualCore.Analytics.Explore;

// The evidence-vocabulary kind shown on an Explore card (Signpost / Runway /
// Rhythm / A-B test). The grammar reads these names; `Cohorts` is
// hidden until more than one distinct cohort label exists.

public enum ExploreCardKind
{
    /// <summary>
    /// Member order fixes the underlying values, so default(ExploreCardKind) is Signpost; inserting
    /// a member ahead of it changes what an unset kind means.
    /// </summary>
    Signpost,
    Runway,
    Rhythm,
    Experiment,
    Cohorts,
    Study,
}

// What a card's grammar follow-up can launch: one shared FixOpener, or the
// selection-driven Experiment wizard.
public enum ExploreCardTarget
{
    FixOpener,
    Experiment,
    Cohort,
}

// A pattern-suggested next step (e.g. a Signpost's stages) rendered as a tap
// affordance on the tab. `Preserved` is reserved for choices
// arriving in a later slice; only Available actions exist today.
public sealed record ExploreCardAction(string Name, ExploreCardActionState State = ExploreCardActionState.Available);

/// <summary>
/// Available is first, so it is both the enum default and the default State an ExploreCardAction
/// gets when built with only a name.
/// </summary>
public enum ExploreCardActionState
{
    Available,
    Preserved,
}
