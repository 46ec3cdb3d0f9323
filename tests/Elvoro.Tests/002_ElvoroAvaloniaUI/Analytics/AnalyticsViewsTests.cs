/*
 * Drives the program's analytics views in a headless Avalonia window and checks what they show.
 * Each test gets an AnalyticsViewModel in one of two ways: from a fresh service provider through
 * MainWindowViewModel, or from an RPG starter project through ProjectScopeFactory and a non-public
 * Activate call. It then shows a view in a window, sets section and tab indices, and calls Settle
 * to pump the dispatcher and render before it asserts. Find only matches effectively visible
 * controls, so indices must be set and the window settled before a lookup. Every test body runs
 * through AnalyticsHeadless.Run on one shared session, and the collection turns off parallel runs.
 * Some tests swap in BindingWarnings as Avalonia's static Logger.Sink and fail on missing-accessor
 * warnings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Reading;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Tension;
using Elvoro.AvaloniaUI.Analytics.Views;
using Elvoro.AvaloniaUI.Analytics.Views.Arcs;
using Elvoro.AvaloniaUI.Analytics.Views.Coverage;
using Elvoro.AvaloniaUI.Analytics.Views.Draft;
using Elvoro.AvaloniaUI.Analytics.Views.Goals;
using Elvoro.AvaloniaUI.Analytics.Views.Graphs;
using Elvoro.AvaloniaUI.Analytics.Views.Outcomes;
using Elvoro.AvaloniaUI.Analytics.Views.Stats;
using Elvoro.AvaloniaUI.Analytics.Views.Tags;
using Elvoro.AvaloniaUI.Analytics.Views.Threads;
using Elvoro.AvaloniaUI.Analytics.Views.Timelines;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.TagReading;
using Elvoro.Core.Ids;
using Elvoro.Tests.Workspace;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Threads;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Analytics;

/// <summary>
/// The Analysis and Goals sections as the program builds them: the real services, the main
/// window's view model and its Analytics view model, shown in a headless window.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class AnalyticsViewsTests
{
    [Fact]
    public Task EverySectionShowsItsPaneBoundToItsViewModel() => AnalyticsHeadless.Run(async () =>
    {
        // The sink is set before the view is created, so warnings raised while the view first
        // binds and lays out are caught too.
        var sink = new BindingWarnings();
        Logger.Sink = sink;
        // Comes from a fresh service provider, so no state carries over from another test.
        var analytics = NewAnalytics();
        var window = Show(new AnalyticsView { DataContext = analytics });
        analytics.OnActivated();

        // Section and sub-tab indices as AnalyticsViewModel.VisiblePanes maps them.
        var shown = new (int Section, Action SelectTab, Func<Control?> Pane, object PaneVm)[]
        {
            (0, () => { }, () => Find<ForceGraphPane>(window), analytics.GraphPane),
            (1, () => analytics.ActiveArcsTabIndex = 0, () => Find<MetricCurvePane>(window), analytics.MetricPane),
            (1, () => analytics.ActiveArcsTabIndex = 1, () => Find<FortuneArcPane>(window), analytics.FortunePane),
            (1, () => analytics.ActiveArcsTabIndex = 2, () => Find<RelationshipPane>(window), analytics.RelationshipPane),
            (1, () => analytics.ActiveArcsTabIndex = 3, () => Find<ThreadLaneChartPane>(window), analytics.ThreadTimelinePane),
            (2, () => analytics.ActivePresenceTabIndex = 0, () => Find<TagPresenceHeatmapPane>(window), analytics.HeatmapPane),
            (2, () => analytics.ActivePresenceTabIndex = 1, () => Find<TagFrequencyBarsPane>(window), analytics.FrequencyBarsPane),
            (3, () => analytics.ActiveTimelinesTabIndex = 0, () => Find<TimelineTreePane>(window), analytics.TimelinePane),
            (3, () => { analytics.ActiveTimelinesTabIndex = 1; analytics.ActiveOutcomesTabIndex = 0; }, () => Find<EndingFortuneMatrixPane>(window), analytics.OutcomesPane),
            (3, () => { analytics.ActiveTimelinesTabIndex = 1; analytics.ActiveOutcomesTabIndex = 2; }, () => Find<ConsequenceChainPane>(window), analytics.ConsequenceChainPane),
            (3, () => analytics.ActiveTimelinesTabIndex = 2, () => Find<NonlinearOrderPane>(window), analytics.NonlinearOrderPane),
            (4, () => { }, () => Find<DetailsView>(window), analytics.CoveragePane),
            (5, () => analytics.ActiveManuscriptTabIndex = 0, () => Find<DraftChartPane>(window), analytics.DraftPane),
            (5, () => analytics.ActiveManuscriptTabIndex = 1, () => Find<ManuscriptStatsView>(window), analytics.DraftPane),
            (5, () => analytics.ActiveManuscriptTabIndex = 2, () => Find<TagPassagesView>(window), analytics.TagPassagesPane),
        };
        // Each entry sets the section, runs its tab action, settles, and then looks up the pane.
        // Assert.Same requires the pane's DataContext to be the very view-model instance named in
        // the table. The two manuscript tabs 0 and 1 both expect DraftPane.
        foreach (var (section, selectTab, pane, paneVm) in shown)
        {
            // The section is set before the sub-tab. Entries for the outcomes panes set both the
            // timelines and outcomes indices inside their tab action.
            analytics.ActiveSectionIndex = section;
            selectTab();
            await Settle(window);
            // The lookup runs only after Settle. Because Find skips controls that are not
            // effectively visible, a pane left over from an earlier section cannot match.
            var control = pane();
            Assert.NotNull(control);
            Assert.Same(paneVm, control!.DataContext);
        }

        // The window is closed before the sink is read. The filter keeps lines that name the
        // Analytics view-model namespace and whose quoted member name ends in ViewModel', Vm' or
        // Choice'.
        window.Close();
        // Every path the markup binds on a pane resolves on its view model.
        Assert.Empty(sink.MissingMembers.Where(line => line.Contains("Elvoro.AvaloniaUI.Analytics.ViewModels")
            && (line.Contains("ViewModel'") || line.Contains("Vm'") || line.Contains("Choice'"))));
    });

    [Fact]
    public Task ThreadReaderGraphDrawsEachSceneAndEachPassage() => AnalyticsHeadless.Run(async () =>
    {
        // A fresh view model whose passage groups are set by hand below, not computed from a
        // project.
        var analytics = NewAnalytics();
        var window = Show(new AnalyticsView { DataContext = analytics });
        // Section 5 and tab 2 are the tag passages tab, as in the first test's table.
        analytics.ActiveSectionIndex = 5;
        analytics.ActiveManuscriptTabIndex = 2;
        var passages = analytics.TagPassagesPane;
        // The opening scene gets two rows (a plan beat and a draft annotation) and the finale gets
        // one (a plan shift), giving three passages in all.
        Guid opening = Guid.NewGuid(), finale = Guid.NewGuid();
        passages.SceneGroups =
        [
            new TagPassageSceneGroupVm(0, "Opening", [Row(opening, "Opening", 0, AnalyticsSourceKind.PlanBeat), Row(opening, "Opening", 0, AnalyticsSourceKind.DraftAnnotation)], _ => { }, new SceneId(opening)),
            new TagPassageSceneGroupVm(1, "Finale", [Row(finale, "Finale", 1, AnalyticsSourceKind.PlanShift)], _ => { }, new SceneId(finale)),
        ];
        // View mode 1 is the one that makes TagPassageGraphPane effectively visible, which the
        // next lookup requires.
        passages.SelectedViewModeTabIndex = 1;
        await Settle(window);

        var graph = Find<TagPassageGraphPane>(window);
        Assert.NotNull(graph);
        Assert.True(graph!.IsEffectivelyVisible);
        Assert.Same(passages, graph.DataContext);
        // Two scene nodes and three passage offshoots are hit-testable in world space.
        var nodes = (System.Collections.ICollection)typeof(TagPassageGraphPane)
            .GetField("_nodeHits", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(graph)!;
        // Two scene nodes plus three passage rows give 5 entries in the pane's private _nodeHits
        // collection, which is read by reflection.
        Assert.Equal(5, nodes.Count);
        window.Close();
    });

    [Fact]
    public Task GoalsIncreaseButtonSetsTheDailyWordGoal() => AnalyticsHeadless.Run(async () =>
    {
        var analytics = NewAnalytics();
        // Only the Goals section view is shown here, not the whole AnalyticsView.
        var window = Show(new GoalsSectionView { DataContext = analytics });
        // As the main window does when the Goals section is shown.
        typeof(AnalyticsViewModel).GetMethod("OnGoalsActivated", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(analytics, null);
        // Tab 2 is the Goals tab whose GoalsView must be bound to GoalsPane, as asserted below.
        analytics.ActiveGoalsTabIndex = 2;
        await Settle(window);
        var goals = Find<GoalsView>(window);
        Assert.Same(analytics.GoalsPane, goals!.DataContext);
        // The button is picked by its automation name, so a change in layout order does not
        // matter, but a renamed label would make First throw.
        var increase = goals.GetVisualDescendants().OfType<Button>()
            .First(button => Avalonia.Automation.AutomationProperties.GetName(button) == "Increase goal");
        // The target is read before the command runs so the assertion can compare it with the
        // value after.
        var before = analytics.GoalsPane.DailyGoalTarget;

        // The command runs directly with its parameter, with no pointer input. The 40 settle
        // rounds that follow wait at least 40 × 20 ms = 800 ms, well past the debounce.
        increase.Command!.Execute(increase.CommandParameter);
        // The goal change comes back as a mutation, reconciled after the 300 ms recompute debounce.
        await Settle(window, rounds: 40);

        // HasGoal must become true and the target must rise, so a command that only refreshed
        // without storing a goal would fail.
        Assert.True(analytics.GoalsPane.HasGoal);
        Assert.True(analytics.GoalsPane.DailyGoalTarget > before);
        window.Close();
    });

    [Fact]
    public Task EachAnalysisKindShowsTheStarterProjectsData() => AnalyticsHeadless.Run(async () =>
    {
        // An RPG starter project (its branching routes) through the real ProjectScope; its example
        // character and a second character are put on one beat in each of two scenes, as the scene
        // editor does.
        var services = AppServices.BuildAppProvider();
        // The real factory from the app's provider, so the scope is wired as the program wires it.
        var factory = (ProjectScopeFactory)services.GetService(typeof(ProjectScopeFactory))!;
        var mutationEvents = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(mutationEvents, ProjectTemplate.Rpg);
        var library = project.LibraryManager;
        // Scenes in traversal order. The metric and draft counts asserted below are compared with
        // this count.
        var scenes = SceneTreeTraversal.Scenes(library.StoryScenePosition).ToList();
        // The folder whose type is the default Character type. First throws if the template has
        // none.
        var characters = library.Tags.Items.First(folder => folder.Type.Id == DefaultTagTypes.Character.Id);
        var sister = new Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CharacterTag(characters.Type) { Name = "Iris Ashworth" };
        // The new character is registered with the registry and also added to the folder's items.
        library.Registry.RegisterTag(sister);
        characters.Items.Add(sister);
        var tags = library.Registry.Tags.Items.ToList();
        // The starter's one character plus the sister makes exactly two tags. This pins the
        // precondition the heatmap row count relies on.
        Assert.Equal(2, tags.Count);
        // Only the first two scenes get a beat, and each such beat carries every registered tag.
        foreach (var scene in scenes.Take(2))
        {
            var beat = new BeatData();
            foreach (var tag in tags)
                beat.Tags.Add(tag);
            scene.Beats.Add(beat);
        }
        // The callback passed to CreateCandidate does nothing and completes at once.
        var scope = factory.CreateCandidate(project, mutationEvents, () => Task.CompletedTask);
        // Activate is non-public and is invoked by reflection before Analytics is read from the
        // scope.
        typeof(ProjectScope).GetMethod("Activate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(scope, null);
        var analytics = scope.Analytics;
        var window = Show(new AnalyticsView { DataContext = analytics });
        analytics.OnActivated();
        // Every section in turn, the path's story-order tab among them, as a user goes through them.
        foreach (var (section, tab) in new[] { (0, 0), (1, 0), (2, 0), (3, 0), (3, 2), (4, 0), (5, 0) })
        {
            analytics.ActiveSectionIndex = section;
            // Only section 3 has a tab in the list: tab 0 is the path tree and tab 2 is the
            // story-order tab.
            if (section == 3)
                analytics.ActiveTimelinesTabIndex = tab;
            // Twenty rounds per step, at least 400 ms, give each section time to compute before
            // the next one is chosen.
            await Settle(window, rounds: 20);
        }

        Assert.True(analytics.GraphPane.HasGraphData);                               // links
        // Expects one metric point per scene, not only for the two scenes that got a beat.
        Assert.Equal(scenes.Count, analytics.MetricPane.MetricPoints!.Count);         // arcs
        Assert.False(analytics.HeatmapPane.HasNoData);                               // presence
        // One heatmap row per tag, so 2 here.
        Assert.Equal(tags.Count, analytics.HeatmapPane.Rows.Length);
        Assert.True(analytics.TimelinePane.HasTimelineTreeData);                     // path
        // Needs at least one review finding in the details section.
        Assert.True(analytics.CoveragePane.ReviewFindingCount > 0);                  // details
        Assert.False(analytics.DraftPane.HasNoScenes);                               // manuscript
        // Expects one draft point per scene, like the metric curve.
        Assert.Equal(scenes.Count, analytics.DraftPane.DraftPoints!.Count);
        window.Close();
    });

    [Fact]
    public Task TheLinksGraphIsFramedInItsPaneOnceItsLayoutSettles() => AnalyticsHeadless.Run(async () =>
    {
        // Uses the shared RPG setup without relationship shifts.
        var analytics = RpgAnalyticsWithTwoCharactersOnABeat();
        var window = Show(new AnalyticsView { DataContext = analytics });
        analytics.OnActivated();
        var graph = analytics.GraphPane;
        // Declared outside the loop so the failure message can report how many frames were waited.
        var frame = 0;
        // Waits up to 600 one-round settles, at least 20 ms each, until a presentation exists and
        // the pane reports it settled.
        for (; frame < 600 && (graph.GraphPresentation is not { } shown || !graph.IsPresentationSettled(shown)); frame++)
            await Settle(window, rounds: 1);
        // Six more rounds after settling give the pane time to act on the settled layout before
        // NeedsSettleFit is checked.
        await Settle(window);

        var presentation = Assert.IsType<Elvoro.AvaloniaUI.Analytics.ViewModels.Graph.GraphPresentation>(graph.GraphPresentation);
        Assert.True(graph.IsPresentationSettled(presentation), $"not settled after {frame} frames");
        Assert.False(graph.NeedsSettleFit(presentation));
        // A camera scale other than 1 is taken as the sign that the graph was fitted to the pane.
        Assert.NotEqual(1d, graph.Camera.Scale);
        window.Close();
    });

    [Fact]
    public Task ARebuildWithTheSameForcesOnASettledLinksGraphSettlesAgainAndKeepsItsLabels() => AnalyticsHeadless.Run(async () =>
    {
        var analytics = RpgAnalyticsWithTwoCharactersOnABeat();
        var window = Show(new AnalyticsView { DataContext = analytics });
        analytics.OnActivated();
        var graph = analytics.GraphPane;
        // Same wait as in the framing test: up to 600 frames for a first settled presentation.
        for (var frame = 0; frame < 600 && (graph.GraphPresentation is not { } shown || !graph.IsPresentationSettled(shown)); frame++)
            await Settle(window, rounds: 1);
        // Kept so the loop below can tell when a new presentation object replaces it.
        var first = graph.GraphPresentation;
        Assert.True(first is not null && graph.IsPresentationSettled(first));

        // With all types shown, the second-type toggle rebuilds the same graph and asks for a fit.
        graph.IsSecondGraphTypeShown = !graph.IsSecondGraphTypeShown;
        // Keeps waiting while the old presentation is still current or the new one has not
        // settled, up to 600 frames.
        var frames = 0;
        for (; frames < 600 && (ReferenceEquals(graph.GraphPresentation, first) || !graph.IsPresentationSettled(graph.GraphPresentation!)); frames++)
            await Settle(window, rounds: 1);
        await Settle(window);

        var second = graph.GraphPresentation!;
        // The toggle must produce a new presentation object, not reuse the settled one.
        Assert.NotSame(first, second);
        Assert.True(graph.IsPresentationSettled(second), $"not settled after {frames} frames");
        Assert.False(graph.NeedsSettleFit(second));
        var pane = Find<ForceGraphPane>(window)!;
        // Reads the pane's private _mirror field, then calls its LabelBoundsOf method by
        // reflection for node 0.
        var mirror = typeof(ForceGraphPane).GetField("_mirror", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(pane)!;
        var label = (Elvoro.VisualCore.Geometry.RectD)mirror.GetType().GetMethod("LabelBoundsOf")!.Invoke(mirror, [0])!;
        // A zero width would mean the rebuilt graph lost the first node's label box.
        Assert.True(label.Width > 0, "no label box for the first node");
        window.Close();
    });

    [Fact]
    public Task PathDecisionsLabelEachOption() => AnalyticsHeadless.Run(async () =>
    {
        var analytics = RpgAnalyticsWithTwoCharactersOnABeat();
        var window = Show(new AnalyticsView { DataContext = analytics });
        analytics.OnActivated();
        // Section 3 tab 0 is the path tree whose nodes are read below.
        analytics.ActiveSectionIndex = 3;
        analytics.ActiveTimelinesTabIndex = 0;
        await Settle(window, rounds: 20);

        // The starter's two routes leave the hook with no authored reason.
        var options = analytics.TimelinePane.TimelineTreeData!.Nodes;
        // The starter's two routes give exactly two option nodes, and each is labelled
        // "Continues".
        Assert.Equal(2, options.Length);
        Assert.All(options, option => Assert.Equal("Continues", option.Concept));
        window.Close();
    });

    [Fact]
    public Task ThePickerShowsItsSelectedEntitysIcon() => AnalyticsHeadless.Run(async () =>
    {
        // Arcs: the metric picker's choices implement their icon as explicit interface members.
        var (analytics, window) = await ShowRpgMetricArcs();
        // The picker is the single one whose ItemsSource is the metric pane's choice list itself.
        // Single throws if none or several match.
        var picker = window.GetVisualDescendants().OfType<Elvoro.AvaloniaUI.Shared.Picker.EntityPickerControl>()
            .Single(candidate => ReferenceEquals(candidate.ItemsSource, analytics.MetricPane.AnalyticsMetricChoices));
        Assert.NotNull(picker.SelectedItem);
        // The trigger's icon is the PhosphorIcon named TriggerIcon inside the picker.
        var icon = picker.GetVisualDescendants().OfType<Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon>().Single(candidate => candidate.Name == "TriggerIcon");
        // The glyph name "gauge" must come from the selected choice.
        Assert.Equal("gauge", icon.Icon);
        Assert.True(icon.IsEffectivelyVisible);
        window.Close();
    });

    [Fact]
    public Task AClickOnAMetricPointPinsItAndADragFromEmptyChartSpacePans() => AnalyticsHeadless.Run(async () =>
    {
        var (analytics, window) = await ShowRpgMetricArcs();
        var pane = Find<MetricCurvePane>(window)!;
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        // The private input layer declared on ChartPaneControl, read by reflection.
        var layer = (Control)typeof(ChartPaneControl<MetricPaneViewModel>).GetField("_inputLayer", flags)!.GetValue(pane)!;
        // The private Layout field of LineAreaChartPaneControl, which holds world-space series
        // points and the plot rectangle.
        var layout = (LineAreaChartGeometry.Layout)typeof(LineAreaChartPaneControl<MetricPaneViewModel>).GetField("Layout", flags)!.GetValue(pane)!;
        // The second point of the first series. It is matched with MetricPoints[1] below.
        var point = layout.Series[0].Points[1];
        // The pane's camera, used to turn world points into screen points and to read the pan
        // offset.
        var camera = analytics.MetricPane.Camera;

        // The pane takes the press on a point, so the click pins it and its detail card stays.
        await WorkspaceSectionsTests.Click(window, layer, camera.WorldToScreen(new Point(point.WorldX, point.WorldY)));
        // A pinned point shows up as HoveredScene staying on that point's scene after the click.
        Assert.Equal(analytics.MetricPane.MetricPoints![1].SceneId, analytics.MetricPane.HoveredScene?.SceneId.Value);

        // A press on empty chart space, which the pane leaves, pans.
        var offset = camera.OffsetX;
        // Same world X as the point but at the top of the plot rectangle, a spot the test treats
        // as empty chart space.
        var empty = camera.WorldToScreen(new Point(point.WorldX, layout.WorldPlotRect.Top));
        // Drags 120 pixels to the left.
        await WorkspaceSectionsTests.Drag(window, layer, empty, empty + new Point(-120, 0));
        // The offset must fall by 120 within a tolerance of 1. For example, 0 must become between
        // -121 and -119.
        Assert.Equal(offset - 120, camera.OffsetX, 1.0);
        window.Close();
    });

    [Fact]
    public Task TheReferenceTabsExploreRowsColourTheirIconAndShowWhenTheyAppear() => AnalyticsHeadless.Run(async () =>
    {
        // Installed before the view is built so the reference rows' binding warnings are recorded.
        var sink = new BindingWarnings();
        Logger.Sink = sink;
        var analytics = NewAnalytics();
        var window = Show(new AnalyticsView { DataContext = analytics });
        analytics.OnActivated();
        analytics.ActiveSectionIndex = 4;
        // Selects the details sub-tab that holds the reference rows, using the pane's own index
        // constant.
        analytics.CoveragePane.ActiveDetailsTabIndex = Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.CoveragePaneViewModel.ReferenceTabIndex;
        await Settle(window);
        // Only expanders bound to ExploreViewReferenceVm count. At least one is required.
        var rows = window.GetVisualDescendants().OfType<Expander>()
            .Where(row => row.DataContext is Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.ExploreViewReferenceVm).ToList();
        Assert.NotEmpty(rows);
        foreach (var row in rows)
            row.IsExpanded = true;
        await Settle(window);

        var first = rows[0];
        var view = (Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.ExploreViewReferenceVm)first.DataContext!;
        // Exactly one icon in the first row must show the row's glyph.
        var icon = first.GetVisualDescendants().OfType<Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon>().Single(candidate => candidate.Icon == view.Glyph);
        // The icon's foreground must be the row's brush instance itself.
        Assert.Same(view.IconBrush, icon.Foreground);
        // Exactly one text block must carry the row's shown-when text, and it must be visible.
        var shownWhen = first.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == view.ShownWhenText);
        Assert.True(shownWhen.IsEffectivelyVisible);
        window.Close();
        // Fails on any missing-accessor warning that names the reference row type.
        Assert.Empty(sink.MissingMembers.Where(line => line.Contains("ExploreViewReferenceVm")));
    });

    [Fact]
    public Task AStatusTrendWithNoSnapshotsStillDraws() => AnalyticsHeadless.Run(async () =>
    {
        // A project with no status snapshot yet hands the stacked-area pane an empty trend.
        static int Faults() => AppLogging.RecentLog.Snapshot().Count(line => line.Contains("faulted and self-suspended", StringComparison.Ordinal));
        // The count of fault lines in the recent log before the pane runs. Earlier tests may
        // already have added some.
        var faults = Faults();
        var trend = new Elvoro.AvaloniaUI.Analytics.ViewModels.Usage.StatusStackedAreaPaneViewModel();
        var window = Show(new Elvoro.AvaloniaUI.Analytics.Views.Usage.StatusStackedAreaPane { DataContext = trend });
        // The empty trend is set after the pane is shown, so the pane's chart handler receives it.
        trend.StatusTrend = new List<Elvoro.AvaloniaUI.Analytics.ViewModels.Usage.StatusTrendPoint>();
        await Settle(window);

        // The chart handler took the batch instead of faulting and suspending itself for good.
        Assert.Equal(faults, Faults());
        window.Close();
    });

    [Fact]
    public Task SwappingARelationshipChartsItTheOtherWayRound() => AnalyticsHeadless.Run(async () =>
    {
        // related adds a relationship shift each way on both beats, so the relationship pane has a
        // pair to chart.
        var analytics = RpgAnalyticsWithTwoCharactersOnABeat(related: true);
        var window = Show(new AnalyticsView { DataContext = analytics });
        analytics.OnActivated();
        analytics.ActiveSectionIndex = 1;
        // Tab 2 of Arcs is the relationship pane.
        analytics.ActiveArcsTabIndex = 2;
        await Settle(window, rounds: 20);
        var pane = analytics.RelationshipPane;
        // Both selections must already be filled in by the pane. The ids are kept to compare after
        // the swap.
        var (from, to) = (pane.SelectedFrom!.Id, pane.SelectedTo!.Id);

        // Runs synchronously here, with no settle before the assertions.
        pane.SwapCommand.Execute(null);

        // From and to must trade places, and a relationship must still be selected for the
        // reversed pair.
        Assert.Equal((to, from), (pane.SelectedFrom!.Id, pane.SelectedTo!.Id));
        Assert.NotNull(pane.SelectedRelationship);
        window.Close();
    });

    [Fact]
    public Task ThePeekHeaderFollowsARenameOfItsTag() => AnalyticsHeadless.Run(async () =>
    {
        var (analytics, window) = await ShowRpgMetricArcs();
        var peek = analytics.Peek;
        // The peek panel replaces the window's content, so only the panel is searched below.
        var panel = new Elvoro.AvaloniaUI.Analytics.Views.TagPeek.TagPeekPanel { DataContext = peek };
        window.Content = panel;
        // Opens the peek for the first character offered as a relationship source.
        peek.OpenTagPeekForTag(analytics.RelationshipPane.FromChoices[0].Id);
        await Settle(window);

        // Renamed in the tag's editor, which the Library shares with the peek.
        peek.OpenTagPeek!.TitleDraft = "Iris Vale";
        // Applies the drafted title through the peek's command.
        peek.OpenTagPeek.ApplyTitleCommand.Execute(null);
        await Settle(window);

        // The header of the panel's single peek shell must show the new name after a settle.
        Assert.Equal("Iris Vale", panel.GetVisualDescendants().OfType<Elvoro.AvaloniaUI.Analytics.Views.Docking.PeekShellControl>().Single().Title);
        window.Close();
    });

    [Fact]
    public Task ReferencedInListStacksWhenThePeekIsNarrowAndWrapsWhenWide() => AnalyticsHeadless.Run(async () =>
    {
        // A Novel starter, with no project scope and no analytics view model.
        var library = ProjectManager.CreateWithStarterContent(new MutationEvents(), ProjectTemplate.Novel).LibraryManager;
        // The Character tag type is found through the registry's types.
        var characters = library.Registry.Types.Items.First(type => type.Id == DefaultTagTypes.Character.Id);
        var hero = new CharacterTag(characters) { Name = "Hero" };
        var rival = new CharacterTag(characters) { Name = "Rival" };
        library.Registry.RegisterTag(hero);
        library.Registry.RegisterTag(rival);
        // The hero is named in the rival's "Enemy" field.
        var facts = new TagReadFactsProjector(library).Project(hero) with
        {
            ReverseRelationshipGroups = [new TagReadRelationshipGroup(Guid.NewGuid(), "Enemy", [new TagReadLink(rival.Id, "Rival", "Character", "#336699")])],
        };
        // The facts are projected for the hero, then given a reverse Enemy link from the rival.
        var view = new TagPreviewContentView { DataContext = new TagPeekViewModel(hero, facts) };
        // A 500-wide window, narrow enough for the view to take the w-narrow class.
        var window = new Window { Width = 500, Height = 700, Content = view };
        window.Show();
        await Settle(window);
        // The wrap and the stack must each appear exactly once in the view.
        var wrap = view.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "RenderedReferenceWrap");
        var stack = view.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "RenderedReferenceStack");
        Assert.Contains("w-narrow", view.Classes);
        Assert.False(wrap.IsVisible);
        Assert.True(stack.IsVisible);

        // Widening to 1200 must drop w-narrow and swap which list is visible.
        window.Width = 1200;
        await Settle(window);
        Assert.DoesNotContain("w-narrow", view.Classes);
        Assert.True(wrap.IsVisible);
        Assert.False(stack.IsVisible);
        window.Close();
    });

    /// <summary>Analysis › Arcs › Metrics on the RPG starter of <see cref="RpgAnalyticsWithTwoCharactersOnABeat"/>.</summary>
    private static async Task<(AnalyticsViewModel Analytics, Window Window)> ShowRpgMetricArcs()
    {
        // Analysis section 1 with Arcs tab 0, settled for 20 rounds before returning.
        var analytics = RpgAnalyticsWithTwoCharactersOnABeat();
        var window = Show(new AnalyticsView { DataContext = analytics });
        analytics.OnActivated();
        analytics.ActiveSectionIndex = 1;
        analytics.ActiveArcsTabIndex = 0;
        await Settle(window, rounds: 20);
        return (analytics, window);
    }

    /// <summary>An RPG starter project with its character and a second one on one beat in each of two scenes.</summary>
    private static AnalyticsViewModel RpgAnalyticsWithTwoCharactersOnABeat(bool related = false)
    {
        // A fresh provider per call, so each test gets its own scope.
        var services = AppServices.BuildAppProvider();
        var factory = (ProjectScopeFactory)services.GetService(typeof(ProjectScopeFactory))!;
        var mutationEvents = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(mutationEvents, ProjectTemplate.Rpg);
        var library = project.LibraryManager;
        var characters = library.Tags.Items.First(folder => folder.Type.Id == DefaultTagTypes.Character.Id);
        // The sister is created from the Character folder's own type.
        var sister = new Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CharacterTag(characters.Type) { Name = "Iris Ashworth" };
        library.Registry.RegisterTag(sister);
        characters.Items.Add(sister);
        foreach (var scene in SceneTreeTraversal.Scenes(library.StoryScenePosition).Take(2))
        {
            // With two tags and related set, each beat gets two shifts, one from each tag to the
            // other.
            var beat = new BeatData();
            foreach (var tag in library.Registry.Tags.Items)
                beat.Tags.Add(tag);
            // With related, each character's relationship to the other shifts on the beat.
            if (related)
                foreach (var tag in library.Registry.Tags.Items)
                    beat.Shifts.Add(new TagShift(tag.Id, library.Registry.Tags.Items.First(other => other != tag).Id, 1, 1));
            // The beat is added only after its tags and any shifts are filled in.
            scene.Beats.Add(beat);
        }
        // Same scope creation and non-public activation as in the starter-data test.
        var scope = factory.CreateCandidate(project, mutationEvents, () => Task.CompletedTask);
        typeof(ProjectScope).GetMethod("Activate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(scope, null);
        return scope.Analytics;
    }

    private static AnalyticsViewModel NewAnalytics()
    {
        var services = AppServices.BuildAppProvider();
        // The analytics of the main window view model. The null-forgiving operator assumes the
        // provider has set it.
        return services.GetRequiredService<MainWindowViewModel>().Analytics!;
    }

    private static Window Show(Control content)
    {
        // Every shown window is 1400 × 900 unless a test resizes it.
        var window = new Window { Width = 1400, Height = 900, Content = content };
        window.Show();
        return window;
    }

    /// <summary>
    /// Returns null when no control of the type is effectively visible.
    /// </summary>
    private static T? Find<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().FirstOrDefault(control => control.IsEffectivelyVisible);

    private static async Task Settle(Window window, int rounds = 6)
    {
        // Each round runs pending dispatcher jobs, then waits 20 ms. The default 6 rounds wait at
        // least 120 ms.
        for (var i = 0; i < rounds; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // A rendered frame is captured at the end so layout and rendering have run before the
        // caller asserts.
        window.CaptureRenderedFrame();
    }

    /// <summary>
    /// Draft annotations get the Draft layer and all other sources the Plan layer. Only plan shifts
    /// carry the -2 value, the others null.
    /// </summary>
    private static TagPassageRowVm Row(Guid sceneId, string title, int index, AnalyticsSourceKind source) =>
        new(new TagPassage(sceneId, title, index, "The key glints.", 0, 3, AnalyticsThreadRole.Plant, null,
            source == AnalyticsSourceKind.DraftAnnotation ? AnalyticsInputLayer.Draft : AnalyticsInputLayer.Plan,
            source, Guid.NewGuid(), source == AnalyticsSourceKind.PlanShift ? -2 : null), null, _ => { });
}

/// <summary>One headless Avalonia session running the program's own App, fonts as Program registers them.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AnalyticsHeadless
{
    /// <summary>
    /// The collection name ties the test class to this definition, which turns off parallel runs.
    /// </summary>
    public const string Name = "Analytics headless";

    /// <summary>
    /// Started at most once, on first use, and then shared by every test in the collection.
    /// </summary>
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(AnalyticsHeadless)));

    /// <summary>
    /// The headless session starts from this type, and its BuildAvaloniaApp sets up the program's
    /// App.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // Logging is set up once so later sessions do not set it up again.
        if (!AppLogging.IsInitialized)
            AppLogging.Initialize();
        // Headless drawing is turned off, so Skia renders real frames for CaptureRenderedFrame.
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .ConfigureFonts(static fontManager => fontManager.AddFontCollection(new PhosphorFontCollection()))
            .WithInterFont();
    }

    /// <summary>
    /// Runs the body on the session's dispatcher and returns true only to fit the result-returning
    /// Dispatch.
    /// </summary>
    public static Task Run(Func<Task> body) =>
        Session.Value.Dispatch(async () => { await body(); return true; }, CancellationToken.None);
}

/// <summary>
/// Records, once each, the binding warnings of a view that reads a member its data context lacks
/// ("Could not find a matching property accessor"), with the type of the control that bound it.
/// </summary>
internal sealed class BindingWarnings : ILogSink
{
    /// <summary>
    /// Each warning text is stored once, in the order it first arrives.
    /// </summary>
    public List<string> MissingMembers { get; } = [];

    /// <summary>
    /// Only binding-area messages at Warning level or above reach Log.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

    /// <summary>
    /// The overload without values forwards an empty array, so its text holds only the source type.
    /// </summary>
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        // The property values are joined with " | ", followed by the type name of the source
        // control.
        var text = string.Join(" | ", propertyValues.Select(value => value?.ToString())) + " (on " + source?.GetType().Name + ")";
        // The lock keeps the check-then-add step whole if warnings arrive from more than one
        // thread.
        if (text.Contains("Could not find a matching property accessor"))
            lock (MissingMembers)
                if (!MissingMembers.Contains(text))
                    MissingMembers.Add(text);
    }
}
