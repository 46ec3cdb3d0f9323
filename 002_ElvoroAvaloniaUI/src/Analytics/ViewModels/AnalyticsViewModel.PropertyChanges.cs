/*
 * Partial-method handlers for the section's observable properties react to tab switches and filter
 * edits. Tab switches reconcile dirty panes, but only once initialised and while the section is
 * active. Filter edits always retire any drill-in first, then recompute or reconcile the presence
 * panes once initialised. Small accessors give panes the current scope and sort choices. Paired
 * capture, apply, restore and fingerprint helpers expose the folder scope, sections, selectors,
 * active route and compare state as untyped drill-in surfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Outcomes;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Ribbon.Scope;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>
/// The analytics section: arcs, presence, timelines, outcomes and manuscript
/// panes sharing the section filters, the folder scope and the drill-in state.
/// </summary>
public partial class AnalyticsViewModel : NavigableSectionViewModel, IAmbientRendererSource
{
    /// <summary>
    /// Matches every change aspect on tag or library entities, since the two kinds are combined as
    /// flags in one clause.
    /// </summary>
    private static readonly MutationInterest CanonicalSelectorInterest =
        new MutationInterest([new MutationClause(EntityKinds.Tag | EntityKinds.Library, ChangeAspects.Everything)]);

    /// <summary>
    /// Narrower than the selector interest: only metadata changes on timelines match.
    /// </summary>
    private static readonly MutationInterest TimelineNamingInterest =
        new MutationInterest(EntityKinds.Timeline, ChangeAspects.Metadata);

    /// <summary>
    /// Keeps the navigation selection in step with the content index; when no section has this
    /// index, the current selection is left as it is.
    /// </summary>
    partial void OnActiveSectionIndexChanged(int value)
    {
        var item = NavigationSections.FirstOrDefault(item => item.ContentIndex == value);
        // Skipping the assignment when the same item is already selected avoids setting the
        // property to the value it already holds.
        if (item is not null && !ReferenceEquals(item, ActiveNavigationSection))
            ActiveNavigationSection = item;

        if (_initialized && _isActiveSection) ReconcileVisibleDirtyPanes();
        // Runs even before initialisation, unlike the pane reconciliation above.
        SyncDrillInChip();
    }

    /// <summary>
    /// Each tab handler does the same thing: it rebuilds stale panes only when they can be seen, so
    /// switching tabs in a hidden or uninitialised section costs nothing.
    /// </summary>
    partial void OnActiveArcsTabIndexChanged(int value)
    {
        if (_initialized && _isActiveSection) ReconcileVisibleDirtyPanes();
    }

    partial void OnActivePresenceTabIndexChanged(int value)
    {
        if (_initialized && _isActiveSection) ReconcileVisibleDirtyPanes();
    }

    partial void OnActiveTimelinesTabIndexChanged(int value)
    {
        if (_initialized && _isActiveSection) ReconcileVisibleDirtyPanes();
    }

    partial void OnActiveOutcomesTabIndexChanged(int value)
    {
        if (_initialized && _isActiveSection) ReconcileVisibleDirtyPanes();
    }

    /// <summary>
    /// Unlike the filter handlers below, this one does nothing at all before initialisation, not
    /// even retiring the drill-in. After that, the three outcome panes reproject because their
    /// scope accessors all read this value.
    /// </summary>
    partial void OnSelectedOutcomesTagTypeChanged(TagTypeChoice? value)
    {
        if (!_initialized)
            return;

        RetireDrillIn();
        OutcomesPane.ReprojectScope();
        RelationshipOutcomesPane.ReprojectScope();
        ConsequenceChainPane.ReprojectSharedSettings();
    }

    partial void OnActiveManuscriptTabIndexChanged(int value)
    {
        if (_initialized && _isActiveSection) ReconcileVisibleDirtyPanes();
    }

    partial void OnActiveGoalsTabIndexChanged(int value)
    {
        if (!_initialized)
            return;

        // Gated by the goals surface flag rather than the section flag. The usage pane is switched
        // on or off to match whether the usage goals tab is visible.
        if (_isGoalsSurfaceActive)
        {
            UsagePane.SetActive(IsUsageGoalsTabVisible());
            ReconcileVisibleDirtyPanes();
        }
    }

    /// <summary>
    /// The drill-in is retired even before initialisation; only the recompute waits.
    /// </summary>
    partial void OnMinFrequencyChanged(int value)
    {
        RetireDrillIn();
        if (_initialized)
            Recompute();
    }

    /// <summary>
    /// Sort key changes only need the presence panes reconciled, not a full recompute.
    /// </summary>
    partial void OnSelectedFrequencySortKeyChanged(FrequencySortChoice? value)
    {
        RetireDrillIn();
        if (_initialized)
            ReconcilePresencePanes();
    }

    partial void OnCharactersOnlyChanged(bool value)
    {
        RetireDrillIn();
        if (_initialized)
            Recompute();
    }

    partial void OnSelectedTagTypeChanged(TagType value)
    {
        RetireDrillIn();
        if (_initialized)
            Recompute();
    }

    partial void OnOnScreenOnlyChanged(bool value)
    {
        RetireDrillIn();
        if (_initialized)
            Recompute();
    }

    partial void OnUseChronologyAxisChanged(bool value)
    {
        RetireDrillIn();
        if (_initialized)
            Recompute();
    }

    partial void OnSelectedPresenceScopeChanged(PresenceScopeChoice? value)
    {
        RetireDrillIn();
        if (_initialized)
            ReconcilePresencePanes();
    }

    /// <summary>
    /// Same sequence as the filter handlers, for callers that are not generated property hooks.
    /// </summary>
    private void RetireDrillInAndRecompute()
    {
        RetireDrillIn();
        if (_initialized)
            Recompute();
    }

    private void SetSelectedTimeline(TimelineView? timeline) => SelectedTimeline = timeline;

    private TimelineView? GetSelectedTimeline() => SelectedTimeline;

    /// <summary>Outcomes scope for the ending fortune pane.</summary>
    private TagType? OutcomesScopeTagType() => SelectedOutcomesTagType?.Type;

    /// <summary>Outcomes scope for the relationship outcomes pane.</summary>
    private TagType? RelationshipOutcomesScopeTagType() => SelectedOutcomesTagType?.Type;

    /// <summary>Outcomes scope for the consequence chain pane.</summary>
    private TagType? ConsequenceChainScopeTagType() => SelectedOutcomesTagType?.Type;

    private bool IsChronologyAxisEnabled() => UseChronologyAxis;

    /// <summary>Effective presence scope (whole, or the chosen analytic).</summary>
    private TagType? EffectivePresenceScopeTagType() => SelectedPresenceScope?.Type;

    /// <summary>True when presence is scoped to note references.</summary>
    private bool EffectivePresenceNoteReferenceScope() => SelectedPresenceScope?.IsNoteReferences ?? false;

    /// <summary>Effective frequency sort key for the embedded Presence pane.</summary>
    private FrequencySortKey EffectivePresenceFrequencySortKey() =>
        SelectedFrequencySortKey?.Key ?? FrequencySortKey.SceneCount;

    /// <summary>Effective presence scope for goals (Analytics selector).</summary>
    private TagType? EffectiveGoalsScopeTagType() => SelectedPresenceScope?.Type;

    /// <summary>True when goals presence is scoped to note references.</summary>
    private bool EffectiveGoalsNoteReferenceScope() => SelectedPresenceScope?.IsNoteReferences ?? false;

    /// <summary>Effective frequency sort key for the embedded goals pane.</summary>
    private FrequencySortKey EffectiveGoalsFrequencySortKey() =>
        SelectedFrequencySortKey?.Key ?? FrequencySortKey.SceneCount;

    /// <summary>
    /// Returns the checked folder ids boxed as object, so RestoreFolderScope must receive this same
    /// set back to cast it.
    /// </summary>
    private object? CaptureFolderScope() => FolderPicker.CaptureCheckedFolderIds();

    /// <summary>
    /// Requires the request to carry a scope folder; if it is null, the forced Value access throws.
    /// </summary>
    private void ApplyFolderScope(AnalyticsDrillInRequest request) =>
        FolderPicker.SelectOnly(request.ScopeFolderId!.Value);

    private void RestoreFolderScope(object? value) =>
        FolderPicker.RestoreCheckedFolderIds((IReadOnlySet<Guid>)value!);

    /// <summary>
    /// The request is ignored. Ids are sorted so the same checked set always gives the same string,
    /// for example "scope=id1,id2" whatever order they were checked in.
    /// </summary>
    private string FingerprintFolderScope(AnalyticsDrillInRequest request) =>
        "scope=" + string.Join(",", FolderPicker.CaptureCheckedFolderIds().OrderBy(id => id));

    private void RestoreSectionState(object? value) => RestoreSections((SectionState)value!);

    /// <summary>
    /// Joins the section index, the five section tab indexes and the coverage details tab index,
    /// for example "section=1:0:2:0:0:1:0".
    /// </summary>
    private string FingerprintSections(AnalyticsDrillInRequest request) =>
        $"section={ActiveSectionIndex}:{ActiveArcsTabIndex}:{ActivePresenceTabIndex}:{ActiveTimelinesTabIndex}:{ActiveOutcomesTabIndex}:{ActiveManuscriptTabIndex}:{CoveragePane.ActiveDetailsTabIndex}";

    private void RestorePaneSelectorState(object? value) => RestorePaneSelectors((PaneSelectorState)value!);

    private string FingerprintPaneSelectorState(AnalyticsDrillInRequest request) => FingerprintPaneSelectors();

    /// <summary>
    /// Yields the selected timeline's id as a boxed Guid, or null when nothing is selected.
    /// </summary>
    private object? CaptureActiveRoute() => SelectedTimeline?.Id.Value;

    private void ApplyActiveRoute(AnalyticsDrillInRequest request) => SetActiveRoute(request.ActiveRouteId);

    /// <summary>
    /// Anything that is not a Guid, including null, clears the active route.
    /// </summary>
    private void RestoreActiveRoute(object? value) =>
        SetActiveRoute(value is Guid routeId ? routeId : (Guid?)null);

    /// <summary>
    /// Reads the current selection rather than the request, so it reflects the route after it has
    /// been applied.
    /// </summary>
    private string FingerprintActiveRoute(AnalyticsDrillInRequest request) =>
        $"active-route={SelectedTimeline?.Id.Value}";

    /// <summary>
    /// The value must be the CompareSnapshot captured for this surface, or the cast fails.
    /// </summary>
    private void RestoreCompareSnapshot(object? value) => RestoreCompareStates((CompareSnapshot)value!);

    private string FingerprintCompareSnapshot(AnalyticsDrillInRequest request) => FingerprintCompareStates();

    /// <summary>
    /// Captured Compare state: the arc compare states and the result route ids.
    /// </summary>
    private sealed record CompareSnapshot(
        IReadOnlyList<CompareState> ArcStates,
        IReadOnlyList<Guid> ResultRouteIds);

    private sealed partial record DrillInSurface(
        string Name,
        Func<AnalyticsDrillInRequest, bool> Applies,
        Func<object?> Capture,
        Action<AnalyticsDrillInRequest> Apply,
        Action<object?> Restore,
        Func<AnalyticsDrillInRequest, string?> Fingerprint,
        bool ParticipatesInFingerprint = true);
}
