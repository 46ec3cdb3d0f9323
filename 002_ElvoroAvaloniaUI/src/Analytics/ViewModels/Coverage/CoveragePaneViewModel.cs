/*
 * Builds the state behind a coverage pane: review findings, explore cards, world-coverage text and
 * per-scene annotations. On each Reconcile it pulls fresh data from the analysis service for a
 * filter, caches it, and routes it into observable collections that are patched in place so row
 * and group objects survive edits. Ignored and muted review issues are kept as string keys that
 * mirror the project's persisted keys. Ignore and restore actions persist the whole key set
 * through a command on a private CommandManager, then re-route from the cached data without asking
 * the service again. Drill-in and navigation actions become request objects handed to optional
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Coverage;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Workspace.ViewModels;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage
{
    public sealed partial class CoveragePaneViewModel : ObservableObject, IAnalyticsPane, IMutationReconciler<AnalysisFilter>
    {
        private readonly CommandManager _commandManager;
        private readonly Action<SceneId> _openScene;
        private readonly Action<TagId> _openTagPeek;
        private readonly Action<BackgroundNoteId>? _openNotePeek;
        private readonly Action<AnalyticsDrillInRequest>? _applyDrillIn;
        private readonly Action<WorkspaceSearchTarget>? _navigateToWorkspace;
        private readonly Action? _onManualDrillInChange;
        private readonly ProjectManager _project;
        private readonly AnalysisService _service;
        private readonly ISettingsService _settings;
        /// <summary>
        /// Local mirror of the project's ignored keys, compared ordinally. It holds per-finding
        /// keys and also keys starting with review-type:, which MutedReviewKinds reads as whole
        /// muted kinds.
        /// </summary>
        private readonly HashSet<string> _ignoredKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Rebuilt on every RouteReview pass and then synced into IgnoredIssues, so it only ever
        /// holds the ignored rows from the latest pass.
        /// </summary>
        private readonly List<IgnoredIssueRowVm> _pendingIgnored = new();
        /// <summary>
        /// The three raw fields cache the last service results, so facet changes and ignore or
        /// restore actions can re-route without re-querying.
        /// </summary>
        private IReadOnlyList<ReviewFinding> _rawFindings = Array.Empty<ReviewFinding>();
        private IReadOnlyList<ExploreCard> _rawExploreCards = Array.Empty<ExploreCard>();
        /// <summary>
        /// Starts with zero defined entities, so before the first Reconcile the coverage text reads
        /// "nothing defined yet".
        /// </summary>
        private WorldCoverageAnalysis _rawWorldCoverage = new(new WorldCoverage(0, 0), ImmutableArray<UnshownEntity>.Empty);
        /// <summary>
        /// Lists the entity kinds and change aspects this reconciler reacts to. Each clause pairs a
        /// set of kinds with the aspects of change that matter for them.
        /// </summary>
        public MutationInterest MutationInterest { get; } = new(new[]
        {
            new MutationClause(EntityKinds.Scene | EntityKinds.Annotation, ChangeAspects.Structure),
            new MutationClause(EntityKinds.Focus | EntityKinds.Connection | EntityKinds.Timeline, ChangeAspects.Everything),
            new MutationClause(EntityKinds.Workspace | EntityKinds.BackgroundNote, ChangeAspects.Everything),
            new MutationClause(EntityKinds.Scene, ChangeAspects.DraftText | ChangeAspects.Content | ChangeAspects.Metadata),
            new MutationClause(EntityKinds.Tag | EntityKinds.Library, ChangeAspects.Everything)
        });
        public const int ReviewTabIndex = 0;
        public const int ExploreTabIndex = 1;
        public const int NotesTabIndex = 2;
        public const int IgnoredTabIndex = 3;
        public const int ReferenceTabIndex = 4;
        /// <summary>
        /// Selected details tab, meant to hold one of the tab index constants above.
        /// </summary>
        [ObservableProperty] private int _activeDetailsTabIndex;
        /// <summary>
        /// Any value other than Critical, Caution or Informational makes MatchesFacet accept every
        /// severity.
        /// </summary>
        [ObservableProperty] private ReviewSeverityFacet _reviewFacet;
        [ObservableProperty] private double _worldCoverageFraction;
        [ObservableProperty] private string _worldCoverageText = string.Empty;
        /// <summary>
        /// Counts review rows left after muted kinds and ignored keys are removed.
        /// </summary>
        [ObservableProperty] private int _reviewFindingCount;
        public ObservableCollection<ReviewSeverityFacetVm> ReviewFacets { get; } = new();
        public ObservableCollection<ReviewFindingRowVm> ReviewFindings { get; } = new();
        public ObservableCollection<ReviewKindGroupVm> ReviewGroups { get; } = new();
        public ObservableCollection<MutedReviewTypeVm> MutedReviewTypes { get; } = new();
        public ObservableCollection<IgnoredIssueRowVm> IgnoredIssues { get; } = new();
        public ObservableCollection<SceneAnnotationGroupVm> SceneAnnotations { get; } = new();
        public ReferenceTabViewModel Reference { get; } = new();
        [ObservableProperty] private string _sceneAnnotationSummaryText = string.Empty;
        private const string EmptyCommentText = "Empty comment";
        private const string UntitledSceneText = "Untitled scene";
        private const string UntitledNoteText = "Untitled note";
        public CommandManager CommandManager => _commandManager;
        /// <summary>
        /// Required services and the scene and tag callbacks throw when null. The other callbacks
        /// may be null, which turns off the matching action, such as review drill-in or note peek.
        /// </summary>
        public CoveragePaneViewModel(ProjectManager project, AnalysisService service, ISettingsService settings, Elvoro.AppDomain.Settings.IMutationEvents mutationEvents, Action<SceneId> openScene, Action<TagId> openTagPeek, Action<AnalyticsDrillInRequest>? applyDrillIn = null, Action? onManualDrillInChange = null, Action<WorkspaceSearchTarget>? navigateToWorkspace = null, Action<BackgroundNoteId>? openNotePeek = null)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _openScene = openScene ?? throw new ArgumentNullException(nameof(openScene));
            _openTagPeek = openTagPeek ?? throw new ArgumentNullException(nameof(openTagPeek));
            _openNotePeek = openNotePeek;
            _applyDrillIn = applyDrillIn;
            _onManualDrillInChange = onManualDrillInChange;
            _navigateToWorkspace = navigateToWorkspace;
            // Ignore-key changes run through this manager, built over the given mutation events
            // and the project's quarantine.
            _commandManager = new CommandManager(mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents)), _project.Quarantine);
            // Registering it with the project's undo history ties the ignore-key commands to the
            // project's history.
            _project.UndoHistory.Register(_commandManager);
            // Built here rather than in an initializer because it needs the instance method
            // ApplyExploreCard as its card callback.
            ExploreBucket = new ExploreBucketViewModel(ApplyExploreCard);
        }
        public ExploreBucketViewModel ExploreBucket { get; }
        /// <summary>
        /// The Has* properties are computed and raise no change events themselves. Every method
        /// that changes the backing collections must raise OnPropertyChanged for them by hand.
        /// </summary>
        public bool HasReviewFindings => ReviewFindings.Count > 0;
        public bool HasVisibleReviewFindings => ReviewGroups.Count > 0;
        public bool HasExploreCards => ExploreBucket.HasCards;
        public bool HasSceneAnnotations => SceneAnnotations.Count > 0;
        public bool HasIgnoredIssues => IgnoredIssues.Count > 0 || MutedReviewTypes.Count > 0;
        public bool HasMutedReviewTypes => MutedReviewTypes.Count > 0;
        public bool HasIgnoredFindings => IgnoredIssues.Count > 0;

        public void Reconcile(AnalysisFilter context)
        {
            // Keys are reloaded from the project before routing because RouteReview filters
            // findings with them. Any local key not yet persisted is dropped here.
            _ignoredKeys.Clear();
            _ignoredKeys.UnionWith(_project.CoverageIgnoredKeys);
            _rawFindings = _service.ReviewFindings(context, _project.WorkspaceManager);
            // Layer names are read from the current settings on each reconcile, so a settings
            // change shows up at the next one.
            _rawExploreCards = _service.ExploreCards(context, _project.WorkspaceManager, _settings.Current.StoryAxisLayerNames);
            _rawWorldCoverage = _service.WorldCoverageAnalysis(context);
            RouteWorldCoverage();
            RouteReview();
            RouteSceneAnnotations(context);
            // coverage=mutation-reconcile explore-bucket — the maintained explore collection reports membership/property changes in place
            ExploreBucket.Sync(_rawExploreCards);
            // The explore bucket reports its own changes, but this pane's flag must be raised
            // here.
            OnPropertyChanged(nameof(HasExploreCards));
            OnPropertyChanged(nameof(HasIgnoredIssues));
            OnPropertyChanged(nameof(HasMutedReviewTypes));
            OnPropertyChanged(nameof(HasIgnoredFindings));
        }
        public void RefreshSceneTitles()
        {
            // ToDictionary throws if two scenes share an Id value. Titles are taken raw, without
            // the untitled fallback used when groups are built.
            var titles = _project.WorkspaceManager.GetAllScenes().ToDictionary(scene => scene.Id.Value, SceneTitle);
            foreach (var finding in ReviewFindings)
                finding.RefreshSceneTitles(titles);
            foreach (var group in SceneAnnotations)
            {
                // A group whose scene is missing from the workspace keeps its current title.
                if (titles.TryGetValue(group.SceneId.Value, out var title))
                    group.RefreshTitle(title);
            }
        }
        private static string SceneTitle(Elvoro.AppDomain.Workspace.Items.Scenes.Presentation.WorkspaceScene scene) => scene.Scene.Data.Title;
        private void RouteWorldCoverage()
        {
            var coverage = _rawWorldCoverage.Coverage;
            // The DefinedCount check stops an empty world from showing a fraction. With UsedCount
            // 3, DefinedCount 4 and Fraction 0.75, the text is "3/4 · 75%" (P0 follows the current
            // culture).
            WorldCoverageFraction = coverage.DefinedCount == 0 ? 0 : coverage.Fraction;
            WorldCoverageText = coverage.DefinedCount == 0 ? "nothing defined yet" : $"{coverage.UsedCount}/{coverage.DefinedCount} · {coverage.Fraction:P0}";
        }
        /// <summary>
        /// Walks scenes in the service's order. Each scene becomes a group with an optional
        /// working-note row, its draft comments, and one sub-group per attached background note.
        /// Scenes with none of these are left out. The groups replace SceneAnnotations in place,
        /// and the totals feed the summary line.
        /// </summary>
        private void RouteSceneAnnotations(AnalysisFilter context)
        {
            var groups = new List<SceneAnnotationGroupVm>();
            var noteCount = 0;
            var commentCount = 0;
            var orderedScenes = _service.OrderedScenes(context);
            for (var index = 0; index < orderedScenes.Count; index++)
            {
                var scene = orderedScenes[index];
                var rows = new List<SceneAnnotationRowVm>();
                var noteGroups = new List<BackgroundNoteAnnotationGroupVm>();
                // A non-blank working note counts toward noteCount, just as an attached background
                // note does.
                if (!string.IsNullOrWhiteSpace(scene.Notes))
                {
                    rows.Add(new SceneAnnotationRowVm(SceneAnnotationKind.WorkingNote, scene.Notes, string.Empty, false));
                    noteCount++;
                }
                var sceneText = scene.Draft.Text;
                // Comments are sorted by start offset, then by BirthSequence, so comments at the
                // same offset keep a stable order.
                foreach (var comment in scene.Draft.Comments.Items.OrderBy(c => c.Start).ThenBy(c => c.BirthSequence))
                {
                    rows.Add(new SceneAnnotationRowVm(SceneAnnotationKind.DraftComment, string.IsNullOrWhiteSpace(comment.Body) ? EmptyCommentText : comment.Body, AnchoredProse(sceneText, comment.Start, comment.Length), comment.Resolved));
                    commentCount++;
                }
                foreach (var noteId in scene.AttachedNoteIds)
                {
                    var note = _project.LibraryManager.FindBackgroundNote(noteId);
                    // An attached note id that the library cannot resolve is skipped and not
                    // counted.
                    if (note is null)
                        continue;
                    var commentRows = note.Draft.Comments.Items.OrderBy(c => c.Start).ThenBy(c => c.BirthSequence)
                        .Select(comment => new SceneAnnotationRowVm(SceneAnnotationKind.DraftComment, string.IsNullOrWhiteSpace(comment.Body) ? EmptyCommentText : comment.Body, AnchoredProse(note.Draft.Text, comment.Start, comment.Length), comment.Resolved))
                        .ToArray();
                    // A note with no comments still makes a sub-group and still counts as a note.
                    noteGroups.Add(new BackgroundNoteAnnotationGroupVm(noteId, string.IsNullOrWhiteSpace(note.Title) ? UntitledNoteText : note.Title, commentRows, _openNotePeek));
                    noteCount++;
                    commentCount += commentRows.Length;
                }
                // A scene is kept if it has either scene rows or note groups. A scene whose only
                // annotation is an attached note with zero comments still shows.
                if (rows.Count == 0 && noteGroups.Count == 0)
                    continue;
                var sceneId = scene.Id;
                groups.Add(new SceneAnnotationGroupVm(sceneId, string.IsNullOrWhiteSpace(scene.Title) ? UntitledSceneText : scene.Title, rows, noteGroups, _openScene));
            }
            // coverage=mutation-reconcile scene-annotations — the annotation group collection patches in place so expansion survives edits
            CollectionSync.SyncInPlace(SceneAnnotations, groups);
            // For example, 1 comment, 2 notes and 1 scene gives "1 comment · 2 notes · 1 scene".
            // With no groups the summary is empty.
            SceneAnnotationSummaryText = groups.Count == 0 ? string.Empty : $"{Counted(commentCount, "comment")} · {Counted(noteCount, "note")} · {Counted(groups.Count, "scene")}";
            OnPropertyChanged(nameof(HasSceneAnnotations));
        }
        /// <summary>
        /// Returns the draft text a comment covers, clamped to the text. For text of length 10,
        /// start 8 and length 5: bounded is 8 and the length clamps to 2, so the last two
        /// characters come back. A negative start clamps to 0.
        /// </summary>
        private static string AnchoredProse(string draftText, int start, int length)
        {
            var bounded = Math.Clamp(start, 0, draftText.Length);
            return draftText.Substring(bounded, Math.Clamp(length, 0, draftText.Length - bounded));
        }
        /// <summary>
        /// Only exactly 1 stays singular, so 0 gives "0 comments".
        /// </summary>
        private static string Counted(int count, string singular) => count == 1 ? $"{count} {singular}" : $"{count} {singular}s";
        /// <summary>
        /// Filters the cached findings and builds rows. Findings of a muted kind are dropped
        /// entirely. Findings with an ignored key go to the ignored list. The rest become rows,
        /// grouped by kind. Groups and muted kinds are then filtered by the current facet and
        /// sorted by severity, then by kind value. ReviewFindings itself stays unfiltered by facet.
        /// </summary>
        private void RouteReview()
        {
            _pendingIgnored.Clear();
            var rows = new List<ReviewFindingRowVm>();
            var groupMembers = new Dictionary<ReviewFindingKind, List<ReviewFindingRowVm>>();
            var muted = MutedReviewKinds();
            var tagsById = _project.LibraryManager.TagsById();
            foreach (var finding in _rawFindings)
            {
                // The muted-kind check runs before the ignored-key check, so a finding of a muted
                // kind never appears among ignored issues, even if its own key is ignored.
                if (muted.Contains(finding.Kind)) continue;
                // The key is built from tag, kind name and message, so findings that match in all
                // three share one ignore entry.
                var key = CoverageIssueKey.Review(finding.TagId, finding.Kind.ToString(), finding.Message);
                if (RouteIgnored(key, "Review", finding.Message, _pendingIgnored)) continue;
                var target = BuildWorkspaceTarget(finding);
                // The drill-in action is null when the finding has a workspace target and a
                // navigator exists, so navigation is used instead. It is also null when no
                // drill-in callback was given.
                var row = new ReviewFindingRowVm(
                    finding,
                    _openTagPeek,
                    _openScene,
                    key,
                    IgnoreFinding,
                    target.HasValue && _navigateToWorkspace is not null ? null : _applyDrillIn is null ? null : DrillIntoReviewFinding,
                    tagsById.GetValueOrDefault(finding.TagId),
                    tagsById.GetValueOrDefault(finding.RelatedTagId),
                    target,
                    _navigateToWorkspace);
                rows.Add(row);
                // Rows join their kind's list in finding order, and that order is kept inside each
                // group.
                if (!groupMembers.TryGetValue(finding.Kind, out var members))
                    groupMembers[finding.Kind] = members = new List<ReviewFindingRowVm>();
                members.Add(row);
            }
            // coverage=mutation-reconcile review-kind-groups — the persistent severity sections reuse their group objects across edits, so group expansion and collection identity survive
            var groups = groupMembers
                .Where(pair => MatchesFacet(ReviewFindingKindDisplay.Severity(pair.Key)))
                .OrderBy(pair => (int)ReviewFindingKindDisplay.Severity(pair.Key))
                .ThenBy(pair => (int)pair.Key)
                .Select(pair => new ReviewKindGroupVm(pair.Key, pair.Value, IgnoreReviewType))
                .ToList();
            // Muted kinds are listed under the same facet filter and order as the groups, each
            // with a restore action.
            var mutedRows = muted
                .Where(kind => MatchesFacet(ReviewFindingKindDisplay.Severity(kind)))
                .OrderBy(kind => (int)ReviewFindingKindDisplay.Severity(kind))
                .ThenBy(kind => (int)kind)
                .Select(kind => new MutedReviewTypeVm(kind, RestoreReviewType))
                .ToList();
            // SyncInPlace patches the existing collections rather than replacing them, so bound
            // views and group objects are reused.
            CollectionSync.SyncInPlace(ReviewFindings, rows);
            CollectionSync.SyncInPlace(ReviewGroups, groups);
            CollectionSync.SyncInPlace(MutedReviewTypes, mutedRows);
            CollectionSync.SyncInPlace(IgnoredIssues, _pendingIgnored);
            ReviewFindingCount = rows.Count;  // Total findings, independent of which facet is showing.
            OnPropertyChanged(nameof(HasReviewFindings));
            OnPropertyChanged(nameof(HasVisibleReviewFindings));
            OnPropertyChanged(nameof(HasIgnoredIssues));
            OnPropertyChanged(nameof(HasMutedReviewTypes));
            OnPropertyChanged(nameof(HasIgnoredFindings));
            // Runs last because facet counts read the just-synced ReviewFindings.
            SyncReviewFacets();
        }
        /// <summary>
        /// All, or any value not listed, accepts every severity.
        /// </summary>
        private bool MatchesFacet(ReviewSeverity severity) => ReviewFacet switch
        {
            ReviewSeverityFacet.Critical => severity == ReviewSeverity.Critical,
            ReviewSeverityFacet.Caution => severity == ReviewSeverity.Caution,
            ReviewSeverityFacet.Informational => severity == ReviewSeverity.Informational,
            _ => true,
        };
        /// <summary>
        /// The four facet entries are created once, on the first call, and then only updated.
        /// Counts come from all review rows whatever facet is active. All is always visible, and
        /// the others show only when their count is above zero.
        /// </summary>
        private void SyncReviewFacets()
        {
            if (ReviewFacets.Count == 0)
            {
                ReviewFacets.Add(new ReviewSeverityFacetVm(ReviewSeverityFacet.All, "All", SetReviewFacet));
                ReviewFacets.Add(new ReviewSeverityFacetVm(ReviewSeverityFacet.Critical, "Critical", SetReviewFacet));
                ReviewFacets.Add(new ReviewSeverityFacetVm(ReviewSeverityFacet.Caution, "Caution", SetReviewFacet));
                ReviewFacets.Add(new ReviewSeverityFacetVm(ReviewSeverityFacet.Informational, "Info", SetReviewFacet));
            }
            foreach (var facet in ReviewFacets)
            {
                // SeverityFor is never reached for All here, so its Informational fallback does
                // not miscount All.
                facet.Count = facet.Facet == ReviewSeverityFacet.All ? ReviewFindings.Count : ReviewFindings.Count(row => row.Severity == SeverityFor(facet.Facet));
                facet.IsVisible = facet.Facet == ReviewSeverityFacet.All || facet.Count > 0;
                facet.IsActive = facet.Facet == ReviewFacet;
            }
        }
        /// <summary>
        /// All falls through to Informational. Callers must handle All themselves, as
        /// SyncReviewFacets does.
        /// </summary>
        private static ReviewSeverity SeverityFor(ReviewSeverityFacet facet) => facet switch
        {
            ReviewSeverityFacet.Critical => ReviewSeverity.Critical,
            ReviewSeverityFacet.Caution => ReviewSeverity.Caution,
            _ => ReviewSeverity.Informational,
        };
        /// <summary>
        /// Choosing the current facet again does nothing. A change re-routes only the review data
        /// from the cache, then tells the owner that the drill-in state was changed by hand.
        /// </summary>
        private void SetReviewFacet(ReviewSeverityFacet facet)
        {
            if (ReviewFacet == facet)
                return;
            ReviewFacet = facet;
            RouteReview();
            _onManualDrillInChange?.Invoke();
        }
        /// <summary>
        /// Returns true and adds a restorable ignored row when the key is ignored, so the caller
        /// skips the normal row.
        /// </summary>
        private bool RouteIgnored(string key, string category, string summary, ICollection<IgnoredIssueRowVm> destination)
        {
            if (!_ignoredKeys.Contains(key))
                return false;
            destination.Add(new IgnoredIssueRowVm(category, summary, key, RestoreFinding));
            return true;
        }
        /// <summary>
        /// Blank keys and keys already ignored are no-ops. Otherwise the whole current set plus the
        /// key is persisted.
        /// </summary>
        private void IgnoreFinding(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || _ignoredKeys.Contains(key))
                return;
            if (TryPersistIgnoredKeys(_ignoredKeys.Append(key)))
                RouteReviewAndWorld();
        }
        /// <summary>
        /// The persisted set is the current keys minus this one. Unknown keys do nothing.
        /// </summary>
        private void RestoreFinding(string key)
        {
            if (!_ignoredKeys.Contains(key))
                return;
            if (TryPersistIgnoredKeys(_ignoredKeys.Where(value => value != key)))
                RouteReviewAndWorld();
        }
        /// <summary>
        /// Muting a kind persists one key per kind, which hides every finding of that kind at the
        /// next routing.
        /// </summary>
        private void IgnoreReviewType(ReviewFindingKind kind)
        {
            var key = CoverageIssueKey.ReviewType(kind.ToString());
            if (_ignoredKeys.Contains(key))
                return;
            if (TryPersistIgnoredKeys(_ignoredKeys.Append(key)))
                RouteReviewAndWorld();
        }
        private void RestoreReviewType(ReviewFindingKind kind)
        {
            var key = CoverageIssueKey.ReviewType(kind.ToString());
            if (!_ignoredKeys.Contains(key))
                return;
            if (TryPersistIgnoredKeys(_ignoredKeys.Where(value => value != key)))
                RouteReviewAndWorld();
        }
        /// <summary>
        /// Re-routes only world coverage and review from the cached data. Scene annotations and
        /// explore cards are left as they are.
        /// </summary>
        private void RouteReviewAndWorld()
        {
            RouteWorldCoverage();
            RouteReview();
        }
        /// <summary>
        /// Candidate keys are de-duplicated ordinally and sorted, so the stored set has a stable
        /// order. The local set is replaced only when the command succeeds. On failure the view
        /// stays consistent with the project.
        /// </summary>
        private bool TryPersistIgnoredKeys(IEnumerable<string> candidateKeys)
        {
            // The callers pass lazy Append or Where queries over _ignoredKeys. ToArray runs them
            // before the set is cleared below, which would otherwise empty their source.
            var normalized = candidateKeys
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value)
                .ToArray();
            var result = _commandManager.Execute(new SetCoverageIgnoredKeysCommand(() => _project, normalized));
            if (!result.Success)
                return false;
            _ignoredKeys.Clear();
            _ignoredKeys.UnionWith(normalized);
            return true;
        }
        private HashSet<ReviewFindingKind> MutedReviewKinds()
        {
            var kinds = new HashSet<ReviewFindingKind>();
            foreach (var key in _ignoredKeys)
            {
                // Keys whose suffix is not a ReviewFindingKind name are skipped, not treated as
                // errors.
                if (key.StartsWith("review-type:", StringComparison.Ordinal)
                    && Enum.TryParse<ReviewFindingKind>(key["review-type:".Length..], out var kind))
                {
                    kinds.Add(kind);
                }
            }
            return kinds;
        }
        /// <summary>
        /// Only reachable when a drill-in callback exists, since RouteReview passes this method
        /// only in that case.
        /// </summary>
        private void DrillIntoReviewFinding(ReviewFinding finding)
        {
            _applyDrillIn?.Invoke(BuildReviewDrillIn(finding));
        }
        /// <summary>
        /// Only findings whose target points at the Path pane get a workspace target. A connector
        /// is preferred over focus ids, and a lone focus id is used only when there is no
        /// connector.
        /// </summary>
        private static WorkspaceSearchTarget? BuildWorkspaceTarget(ReviewFinding finding)
        {
            var target = finding.Target;
            if (target is null || target.PaneTarget != PaneTarget.Path)
                return null;

            // When the graph focus ids are default or empty, the single divergence focus id, if
            // any, is used instead.
            var focusIds = target.GraphFocusIds.IsDefaultOrEmpty && target.DivergenceFocusId is { } divergenceId
                ? ImmutableArray.Create(divergenceId)
                : target.GraphFocusIds;
            // The focus ids travel with the connection only when there are some. Otherwise null is
            // passed.
            if (target.GraphConnectorId is { } connectorId)
                return new WorkspaceSearchTarget(WorkspaceSearchTargetKind.Connection, connectorId, WorkspaceTimestampArea.Story, focusIds.IsDefaultOrEmpty ? null : focusIds);
            if (focusIds.IsDefaultOrEmpty)
                return null;
            // The first focus id is the target, and the full list goes along with it.
            return new WorkspaceSearchTarget(WorkspaceSearchTargetKind.Focus, focusIds[0], WorkspaceTimestampArea.Story, focusIds);
        }
        /// <summary>
        /// Static and internal, so the request can be built without a pane instance.
        /// </summary>
        internal static AnalyticsDrillInRequest BuildReviewDrillIn(ReviewFinding finding)
        {
            var target = finding.Target;
            // A finding with no target resolves as a Details-pane destination.
            var destination = AnalyticsDestinationResolver.ForReviewFinding(target?.PaneTarget ?? PaneTarget.Details, finding.Kind, target);
            // The first route id becomes the active route and the second the compare route. Graph
            // scope defaults to Decisions, and the affected scenes are passed as their ids.
            return new AnalyticsDrillInRequest(destination.SectionIndex, destination.SubTabIndex, target?.ScopeFolderId, "Review: " + ReviewFindingKindDisplay.Label(finding.Kind), target?.DivergenceFocusId, target?.GraphFocusIds, target?.GraphConnectorId, target?.GraphScope ?? TimelineTreeScope.Decisions, finding.AffectedScenes.Select(scene => scene.SceneId).ToArray(), target?.PrimaryTagTypeId, MetricKeyId: target?.MetricKeyId, FocusTagIds: target?.FocusTagIds, ActiveRouteId: target?.RouteIds.FirstOrDefault(), CompareRouteId: target?.RouteIds.Skip(1).FirstOrDefault(), ResultsFacet: target?.ResultsFacet);
        }
        /// <summary>
        /// Passed to ExploreBucket as its card callback. It does nothing when no drill-in callback
        /// was given.
        /// </summary>
        private void ApplyExploreCard(ExploreCardTarget target)
        {
            _applyDrillIn?.Invoke(BuildExploreDrillIn(target));
        }
        /// <summary>
        /// Throws on a null target. Otherwise it copies the card target's fields into a request
        /// whose label is "Explore: " plus the resolved destination's display text.
        /// </summary>
        internal static AnalyticsDrillInRequest BuildExploreDrillIn(ExploreCardTarget target)
        {
            ArgumentNullException.ThrowIfNull(target);
            var destination = AnalyticsDestinationResolver.ForExploreCard(target);
            return new AnalyticsDrillInRequest(destination.SectionIndex, destination.SubTabIndex, target.ScopeFolderId, "Explore: " + destination.Display, PrimaryTagTypeId: target.PrimaryTagTypeId, SecondaryTagTypeId: target.SecondaryTagTypeId, LinksSourceLayer: target.SourceLayer, LinksMode: target.LinksMode, TraitLensEntityIds: target.TraitLensEntityIds, MetricKeyId: target.MetricKeyId, FocusTagIds: target.FocusTagIds, RelationshipFromTagId: target.RelationshipFromTagId, RelationshipToTagId: target.RelationshipToTagId, ActiveRouteId: target.ActiveRouteId, CompareRouteId: target.CompareRouteId, ResultsFacet: target.ResultsFacet, SortByBeats: target.SortByBeats, AggregationDepth: target.AggregationDepth, UseBarChart: target.UseBarChart);
        }
    }
}
