namespace Elvoro.AvaloniaUI.Shell.Files;

internal static class ViewerReviewSpecFactory
{
    private const string SceneLevelKey = "scene";
    public const string WholeStoryTimelineName = "All scenes";

    public static IReadOnlyDictionary<Guid, Viewer.Contracts.Review.ViewerReviewSpec> CaptureActiveBook(
        AppDomain.Project.ProjectManager project,
        AppDomain.Settings.UserSettings settings,
        IReadOnlyCollection<Guid>? selectedBookIds = null,
        IReadOnlyCollection<AppDomain.BetaReading.BetaFeedbackSheetUnit>? extraUnits = null)
    {
        // The blocker text is discarded here. A blocked build yields an empty dictionary rather
        // than throwing.
        var (spec, _) = BuildActiveBookSpec(project, settings, selectedBookIds, extraUnits);
        return spec is null
            ? new Dictionary<Guid, Viewer.Contracts.Review.ViewerReviewSpec>()
            : new Dictionary<Guid, Viewer.Contracts.Review.ViewerReviewSpec> { [project.ActiveWorkspaceId] = spec };
    }

    /// <summary>
    /// A plain-language reason why the review package cannot be built, or <c>null</c> when it can.
    /// </summary>
    public static string? DescribeMissingConfiguration(
        AppDomain.Project.ProjectManager project,
        AppDomain.Settings.UserSettings settings,
        IReadOnlyCollection<Guid>? selectedBookIds = null)
        => BuildActiveBookSpec(project, settings, selectedBookIds).Blocker;

    private static (Viewer.Contracts.Review.ViewerReviewSpec? Spec, string? Blocker) BuildActiveBookSpec(
        AppDomain.Project.ProjectManager project,
        AppDomain.Settings.UserSettings settings,
        IReadOnlyCollection<Guid>? selectedBookIds,
        IReadOnlyCollection<AppDomain.BetaReading.BetaFeedbackSheetUnit>? extraUnits = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(settings);

        // The review is built from the active book: its routes, scenes and metrics. When the active
        // book is not selected, the export does not fail silently; the writer is told what to do.
        if (selectedBookIds is not null && !selectedBookIds.Contains(project.ActiveWorkspaceId))
            return (null, $"The review covers the book you are working in, {project.ActiveWorkspace.Name}. " +
                          "Choose that book (or All books) in the reader package card before exporting.");

        // A book with choices but no ticked route gives readers nothing to read; the writer must pick routes.
        var namedTimelines = ResolveNamedTimelines(project);
        // A book with no choice focuses and no ticked routes is not blocked. It falls through to
        // the whole-story route below.
        if (namedTimelines.Length == 0 && project.WorkspaceManager.HasChoiceFocuses())
            return (null, "Pick at least one route for readers to follow, or select all of them.");

        // There may be no routes at all; readers then get the whole story.
        var timelines = namedTimelines.Length > 0 ? namedTimelines : ResolveWholeStoryTimeline(project);
        if (timelines.Length == 0)
            return (null, "This book has no scenes to read yet. Add at least one scene before exporting a review package.");

        // Distinct relies on the unit's own equality, so a unit that is both configured and passed
        // in as extra appears once.
        var units = ParseUnits(project, settings)
            .Concat(extraUnits ?? Array.Empty<AppDomain.BetaReading.BetaFeedbackSheetUnit>())
            .Distinct()
            .ToArray();

        // GroupBy keeps the order in which each (key, name) pair first appears in the walk, so
        // level order follows the walk.
        var levels = AppDomain.BetaReading.BetaFeedbackSceneWalk.CollectDesignatedUnits(project.LibraryManager, null, units, null, false, null)
            .Select(row => new LevelTarget(
                LevelKey(row),
                LevelName(row, settings),
                new Viewer.Contracts.Review.ViewerReviewTargetSpec(
                    row.TargetId,
                    row.Kind == AppDomain.BetaReading.BetaFeedbackTargetKind.Scene
                        ? Viewer.Contracts.Review.ViewerReviewTargetKind.Scene
                        : Viewer.Contracts.Review.ViewerReviewTargetKind.Folder,
                    row.Title,
                    string.Join(" / ", row.FolderPath),
                    row.Scenes.Select(scene => scene.Id.Value).Distinct().ToArray())))
            .ToArray()
            .GroupBy(target => (target.Key, target.Name))
            .Select(group => new Viewer.Contracts.Review.ViewerReviewTargetLevelSpec(
                group.Key.Key,
                group.Key.Name,
                group.Select(target => target.Target).ToArray()))
            .ToArray();

        if (levels.Length == 0)
            return (null, "No place for readers to answer. Tick at least one level under \"Where readers answer\" before exporting.");

        // Exclusion is applied before the required flag is read. A metric that is both excluded
        // and required is left out entirely.
        var excludedMetricIds = project.BetaFeedback.ReaderSheetSelections.ExcludedMetricKeyIds.ToHashSet();
        var requiredMetricIds = project.BetaFeedback.ReaderSheetSelections.RequiredMetricKeyIds.ToHashSet();
        var metrics = project.LibraryManager.MetricRegistry.Keys.Items
            .Where(metric => !excludedMetricIds.Contains(metric.Id.Value))
            .Select(metric => new Viewer.Contracts.Review.ViewerReviewMetricSpec(
                metric.Id.Value,
                metric.Name,
                metric.Min,
                metric.Max,
                requiredMetricIds.Contains(metric.Id.Value)))
            .ToArray();

        // Authored questions are translated to the review form here, the one place that knows the
        // levels. A question for a level or target missing from the package is left out.
        var questions = ResolveQuestions(project.BetaFeedback.ReaderQuestions, levels);

        // The comments flag and the unanswered nudge come from user settings. Favourites come from
        // the book's own selections.
        return (new Viewer.Contracts.Review.ViewerReviewSpec(timelines, levels, metrics, questions, settings.BetaReaderSheetIncludeComments)
        {
            NudgeUnanswered = settings.BetaReaderSheetNudgeUnanswered,
            CollectFavorites = project.BetaFeedback.ReaderSheetSelections.CollectFavorites,
        }, null);
    }

    /// <summary>
    /// The package's questions are the writer's, kept in <c>ProjectData.BetaFeedback</c>. This turns
    /// them into the review form: each question's reader scope becomes the key of the level grouping it.
    /// </summary>
    private static Viewer.Contracts.Review.ViewerReviewQuestionSpec[] ResolveQuestions(
        IReadOnlyList<AppDomain.BetaReading.BetaReaderQuestion> authored,
        IReadOnlyList<Viewer.Contracts.Review.ViewerReviewTargetLevelSpec> levels)
    {
        // Level keys must be unique here, because ToDictionary throws on a repeated key. The
        // levels come from grouping on both key and name, so one key under two different names
        // would reach this line twice.
        var levelsByKey = levels.ToDictionary(level => level.Key, StringComparer.Ordinal);
        var result = new List<Viewer.Contracts.Review.ViewerReviewQuestionSpec>();
        var added = new HashSet<Guid>();

        foreach (var question in authored)
        {
            // A question without an id, without text, or seen before is left out.
            if (question.Id == Guid.Empty || string.IsNullOrWhiteSpace(question.Prompt) || !added.Add(question.Id))
                continue;

            // Any scope value other than Level or Target is treated as a book question.
            var scope = question.Scope switch
            {
                AppDomain.BetaReading.BetaReaderQuestionScope.Level
                    => Viewer.Contracts.Review.ViewerReviewQuestionScopeKind.Level,
                AppDomain.BetaReading.BetaReaderQuestionScope.Target
                    => Viewer.Contracts.Review.ViewerReviewQuestionScopeKind.Target,
                _ => Viewer.Contracts.Review.ViewerReviewQuestionScopeKind.WholeStory,
            };

            if (scope is Viewer.Contracts.Review.ViewerReviewQuestionScopeKind.WholeStory)
            {
                // Whole-story questions carry an empty level key and Guid.Empty as the target, and they
                // are added before any level lookup.
                result.Add(new Viewer.Contracts.Review.ViewerReviewQuestionSpec(
                    question.Id, question.Prompt.Trim(), Viewer.Contracts.Review.ViewerReviewAnswerKind.FreeText,
                    scope, string.Empty, Guid.Empty));
                continue;
            }

            // A question for a level missing from the package is treated as unwritten and skipped.
            if (!levelsByKey.TryGetValue(question.ScopeLevelKey, out var levelSpec))
                continue;

            // A level question needs no target. A question for a target missing from its level is an
            // orphaned reference and is skipped.
            if (scope is Viewer.Contracts.Review.ViewerReviewQuestionScopeKind.Level)
            {
                // Level questions use Guid.Empty as the target id.
                result.Add(new Viewer.Contracts.Review.ViewerReviewQuestionSpec(
                    question.Id, question.Prompt.Trim(), Viewer.Contracts.Review.ViewerReviewAnswerKind.FreeText,
                    scope, levelSpec.Key, Guid.Empty));
                continue;
            }

            // The double negative reads as "some target in this level has the question's target
            // id". A level with no targets makes All return true, so the question is dropped.
            if (!levelSpec.Targets.All(target => target.TargetId != question.ScopeTargetId)) // There is target with required id
            {
                result.Add(new Viewer.Contracts.Review.ViewerReviewQuestionSpec(
                    question.Id, question.Prompt.Trim(), Viewer.Contracts.Review.ViewerReviewAnswerKind.FreeText,
                    scope, levelSpec.Key, question.ScopeTargetId));
            }
        }

        return result.ToArray();
    }

    private static Viewer.Contracts.Review.ViewerReviewTimelineSpec[] ResolveNamedTimelines(
        AppDomain.Project.ProjectManager project)
    {
        // Exactly the routes ticked in the package settings are taken; a route that does not
        // resolve, or has no scenes, is skipped.
        var configuredTimelineIds = project.BetaFeedback.ReaderSheetSelections.TimelineIds.ToHashSet();
        // Routes come out in CaptureEntries order, not in the order they were ticked. Ticked ids
        // that match no entry are ignored without a message.
        return project.TimelineManager.CaptureEntries()
            .Where(entry => configuredTimelineIds.Contains(entry.Id.Value))
            .Select(entry => (Entry: entry, View: project.TimelineManager.Resolve(project.WorkspaceManager, entry.PickedChoiceFocusIds)))
            .Where(item => item.View is not null)
            .Select(item => new Viewer.Contracts.Review.ViewerReviewTimelineSpec(
                item.Entry.Id.Value,
                item.Entry.CustomTitle.Trim(),
                OrderedSceneIdsForTimeline(project, item.View!)))
            .Where(timeline => timeline.SceneIds.Length > 0)
            .ToArray();
    }

    private static Viewer.Contracts.Review.ViewerReviewTimelineSpec[] ResolveWholeStoryTimeline(
        AppDomain.Project.ProjectManager project)
    {
        // The whole story is one route with an empty id. Duplicate scenes collapse into one.
        var sceneIds = AppDomain.BetaReading.BetaFeedbackSceneWalk.Collect(project.LibraryManager, null, null, false, null)
            .Select(row => row.Scene.Id.Value)
            .Distinct()
            .ToArray();
        // The whole story is a single route with Guid.Empty as its id. No route is produced when
        // the book has no scenes, which lets the caller report the blocker.
        return sceneIds.Length > 0
            ? [new Viewer.Contracts.Review.ViewerReviewTimelineSpec(Guid.Empty, WholeStoryTimelineName, sceneIds)]
            : [];
    }

    private static Guid[] OrderedSceneIdsForTimeline(
        AppDomain.Project.ProjectManager project,
        AppDomain.Workspace.Timelines.TimelineView route)
    {
        var visibleSceneIds = project.WorkspaceManager.SceneDataIdsForTimeline(route)
            .Select(identifier => identifier.Value)
            .ToHashSet();
        // Scene order comes from the library walk, not from the route view. The route only decides
        // which scenes are included, through visibleSceneIds.
        return AppDomain.BetaReading.BetaFeedbackSceneWalk.Collect(project.LibraryManager, null, visibleSceneIds, false, null)
            .Select(row => row.Scene.Id.Value)
            .ToArray();
    }

    /// <summary>Package settings → <see cref="AppDomain.BetaReading.BetaFeedbackSheetUnitKind"/>.</summary>
    private static IReadOnlyList<AppDomain.BetaReading.BetaFeedbackSheetUnit> ParseUnits(
        AppDomain.Project.ProjectManager project,
        AppDomain.Settings.UserSettings settings)
    {
        // The book keeps its choice as separate level keys. A book without a choice (a package from
        // an earlier version) stays on the earlier package setting.
        var fromKeys = project.BetaFeedback.ReaderSheetSelections.FeedbackLevelKeys
            .Select(key => AppDomain.BetaReading.BetaFeedbackSheetUnit.TryParseLevelKey(
                key,
                out var unit) ? unit : (AppDomain.BetaReading.BetaFeedbackSheetUnit?)null)
            .Where(unit => unit is not null)
            .Select(unit => unit!.Value)
            .Distinct()
            .ToArray();
        // Stored level keys take precedence. The settings below are read only when no stored key
        // parses.
        if (fromKeys.Length > 0)
            return fromKeys;

        // An unrecognised or empty setting falls back to EveryScene. Enum.TryParse also accepts a
        // numeric string.
        var unitKind = Enum.TryParse<AppDomain.BetaReading.BetaFeedbackSheetUnitKind>(
            settings.BetaReaderSheetUnitKind,
            out var parsed)
            ? parsed
            : AppDomain.BetaReading.BetaFeedbackSheetUnitKind.EveryScene;
        var unit = unitKind switch
        {
            AppDomain.BetaReading.BetaFeedbackSheetUnitKind.FoldersAtDepth =>
                AppDomain.BetaReading.BetaFeedbackSheetUnit.AtDepth(Math.Max(0, settings.BetaReaderSheetFolderDepth)),
            AppDomain.BetaReading.BetaFeedbackSheetUnitKind.EveryFolder =>
                AppDomain.BetaReading.BetaFeedbackSheetUnit.EveryFolder,
            _ => AppDomain.BetaReading.BetaFeedbackSheetUnit.EveryScene,
        };
        return [unit];
    }

    private static string LevelKey(AppDomain.BetaReading.BetaFeedbackUnitRow row)
        => row.Kind == AppDomain.BetaReading.BetaFeedbackTargetKind.Scene
            ? SceneLevelKey
            : $"layer:{row.FolderPath.Count}";

    private static string LevelName(AppDomain.BetaReading.BetaFeedbackUnitRow row, AppDomain.Settings.UserSettings settings)
        => row.Kind == AppDomain.BetaReading.BetaFeedbackTargetKind.Scene
            ? "Scene"
            : AppDomain.Settings.StoryAxisLayerSettings.DisplayName(row.FolderPath.Count, settings.StoryAxisLayerNames);

    private sealed record LevelTarget(string Key, string Name, Viewer.Contracts.Review.ViewerReviewTargetSpec Target);
}
