/*
 * Builds a by-the-numbers overview of the project: Refresh reads focuses, timelines, scenes and
 * library registries from the ProjectManager and writes the results into observable properties for
 * the view to bind. The constructor runs Refresh once, so the values are filled before first
 * display. After that, Reconcile reruns the same full recount whenever a scene, focus or timeline
 * mutation matches MutationInterest. RefreshOnActivation also asks for a recount when the pane
 * becomes current. The analysis filter is never read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Stats;

/// <summary>
/// Project anatomy overview: what exists, by the numbers.
/// </summary>
public sealed partial class StatsOverviewPaneViewModel : ObservableObject, IAnalyticsPane,
    IMutationReconciler<AnalysisFilter>
{
    private readonly ProjectManager _project;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTimelines))]
    private int _timelineCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTimelines))]
    private int _choiceCount;

    [ObservableProperty]
    private int _sceneTotal;

    [ObservableProperty]
    private int _sceneOnScreen;

    [ObservableProperty]
    private int _sceneOffScreen;

    [ObservableProperty]
    private int _sceneOutline;

    [ObservableProperty]
    private int _sceneDraft;

    [ObservableProperty]
    private int _sceneRevised;

    [ObservableProperty]
    private int _sceneDone;

    [ObservableProperty]
    private double _doneFraction;

    [ObservableProperty]
    private int _tagCount;

    [ObservableProperty]
    private int _tagTypeCount;

    [ObservableProperty]
    private int _metricCount;

    [ObservableProperty]
    private int _traitKeyCount;

    public bool UsesAnalysisFilter => false;

    public bool RefreshOnActivation => true;

    /// <summary>
    /// Depends only on ChoiceCount, and both the timeline and choice count fields raise its change
    /// notification. Zero choices gives false even though TimelineCount is always at least 1.
    /// </summary>
    public bool HasTimelines => ChoiceCount > 0;

    /// <summary>
    /// Declares which entity kinds and change aspects should reach Reconcile. Choices are tracked
    /// through Focus entities, which matches how Refresh counts them.
    /// </summary>
    public MutationInterest MutationInterest { get; } = new(
    [
        // Scene added / changed / removed.
        new(EntityKinds.Scene,
            ChangeAspects.Lifecycle | ChangeAspects.Content | ChangeAspects.DraftText),

        // Choice added / changed / removed.
        new(EntityKinds.Focus,
            ChangeAspects.Lifecycle | ChangeAspects.Content | ChangeAspects.Metadata),

        // Timeline added / changed / removed.
        new(EntityKinds.Timeline,
            ChangeAspects.Lifecycle | ChangeAspects.Content | ChangeAspects.Metadata),
    ]);

    [ObservableProperty]
    private string _donePercentText = "0%";

    [ObservableProperty]
    private string _doneSummaryText = string.Empty;

    public StatsOverviewPaneViewModel(ProjectManager project)
    {
        _project = project;
        Refresh();
    }

    /// <summary>
    /// Recomputes every overview count. Called by <see
    /// cref="Reconcile"/> when the anatomy's source changes, or by
    /// hand when this pane was just made current and may have missed a change
    /// while it was off.
    /// </summary>
    public void Refresh()
    {
        var library = _project.LibraryManager;
        var workspace = _project.WorkspaceManager;

        ChoiceCount = workspace.GetAllFocuses().Count(focus => focus.Type == FocusType.Choice);
        // Clamped to a minimum of one, so a project with no timeline entries still reports 1.
        TimelineCount = Math.Max(1, _project.TimelineManager.Entries.Count);

        // Every scene reachable anywhere, counted once per id.
        var scenes = workspace.GetAllScenes()
            .SelectMany(scene => scene.GetAllSceneData())
            .DistinctBy(data => data.Id)
            .ToList();

        // SceneTotal counts distinct scene ids, so a scene reachable from several places counts
        // only once.
        SceneTotal = scenes.Count;
        SceneOnScreen = scenes.Count(scene => scene.OnScreen);
        // Off-screen is derived rather than counted, so on-screen plus off-screen always equals
        // the distinct total.
        SceneOffScreen = SceneTotal - SceneOnScreen;

        SceneOutline = scenes.Count(scene => scene.Status == SceneStatus.Outline);
        SceneDraft = scenes.Count(scene => scene.Status == SceneStatus.Draft);
        SceneRevised = scenes.Count(scene => scene.Status == SceneStatus.Revised);
        SceneDone = scenes.Count(scene => scene.Status == SceneStatus.Done);

        // Only on-screen scenes enter the done ratio, unlike SceneDone, which counts scenes both
        // on and off screen.
        var onScreenDone = scenes.Count(scene =>
            scene.OnScreen && scene.Status == SceneStatus.Done);

        // With no on-screen scenes the ratio is 0 instead of a division by zero. For example, 3
        // done of 4 on screen gives 0.75, which P0 formats as 75% in the current culture.
        DoneFraction = SceneOnScreen > 0 ? (double)onScreenDone / SceneOnScreen : 0.0;
        DonePercentText = DoneFraction.ToString("P0");
        DoneSummaryText = $"{onScreenDone} of {SceneOnScreen} on-screen scenes done";

        TagCount = library.Registry.Tags.Items.Count();
        TagTypeCount = library.Registry.Types.Items.Count();
        MetricCount = library.MetricRegistry.Keys.Items.Count();
        TraitKeyCount = library.Registry.TraitKeys.Items.Count();
    }

    /// <summary>
    /// The filter argument is ignored, in line with UsesAnalysisFilter being false. Every matching
    /// mutation triggers the full recount.
    /// </summary>
    public void Reconcile(AnalysisFilter context)
    {
        Refresh();
    }
}
