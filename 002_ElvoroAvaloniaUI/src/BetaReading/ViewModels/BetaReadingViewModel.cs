/*
 * Holds the state of the beta reading section view model: fields and observable properties for the
 * timeline, feedback group, story route, metrics, review session and reader package choices. The
 * methods shown here gather feedback from the project's imported receipts and filter it in stages.
 * They narrow by feedback group, optionally drop readers in the hidden set, and keep only entries
 * that belong to the active book. For annotations, the book check tries the target catalog for the
 * active workspace first and falls back to the scene stored in the reviewed snapshot. Chart view
 * state is looked up per chart key and scope signature, so each chart keeps separate state for
 * each page scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels
{
    public partial class BetaReadingViewModel : NavigableSectionViewModel
    {
        Elvoro.Persistence.ViewerArtifact.ReviewSnapshotProse _snapshotProse;
        string _snapshotProseRoot;
        bool _showAuthorMetricCurve;
        const int AuthorCurveMinimumSharedPlaces = 2;

        bool _isReconcilingCompareChoices;
        Guid? _compareTimelineSliceRouteId;
        bool _hasChosenCompareTimelineSlice;
        const int DenseCompareBarLimit = 12;

        /// <summary>
        /// The toolkit generator turns this field into a public SelectedCompareTimelineSlice
        /// property that raises change notifications, and the other [ObservableProperty] fields
        /// below follow the same pattern.
        /// </summary>
        [ObservableProperty]
        private BetaCompareTimelineSliceChoice _selectedCompareTimelineSlice;
        const int ConsensusExcerptCharacterCap = 240;
        const int ConsensusMinimumReaders = 2;

        public const string AllFeedbackLabel = "All feedback";

        readonly Elvoro.AppDomain.Project.CommandManager _commandManager;
        readonly Elvoro.AppDomain.Project.ProjectManager _project;
        readonly ISettingsService _settings;
        readonly Action _requestFlush;
        readonly SceneEditSession _editSession;
        readonly IDisposable _timelineMutationSubscription;
        readonly IDisposable _readerQuestionSubscription;
        BetaFeedbackTargetCatalog _targetCatalog;
        bool _isReconciling;
        bool _hasTimelines;
        Elvoro.AppDomain.Workspace.Timelines.TimelineView _selectedTimeline;
        Guid? _selectedTimelineId;
        Guid? _selectedFeedbackGroupId;
        Guid? _selectedStoryRouteId;
        bool _hasResultsGroupSelection;
        Guid _selectedMetricKeyId;
        BetaMetricsViewTab _selectedMetricsView;
        BetaDispositionFilter _commentsDispositionFilter;
        double _commentsTreeWidth;
        bool _isPersistingGenerationPreferences;
        readonly IStatusNotificationService _statusNotifications;

        [ObservableProperty]
        private IBetaReadingPage _activePage;

        [ObservableProperty]
        private BetaFeedbackTimelineChoice _selectedTimelineFilter;

        [ObservableProperty]
        private BetaFeedbackGroupSummaryVm _selectedFeedbackGroupSummary;

        [ObservableProperty]
        private bool _collectReaderFavorites;

        [ObservableProperty]
        private BetaFeedbackSheetUnitChoice _selectedSheetUnit;

        [ObservableProperty]
        private TimelineChooserVm _timelineChooser;

        [ObservableProperty]
        private int _unavailableResponseCount;

        const string NewGroupBaseName = "New group";
        const string AllTimelinesLabel = "All timelines";
        const string NoTimelineLabel = "No timeline";
        const int StaleTimelineIdentifierLength = 8;
        const double CommentsColumnReservedWidth = 280d;
        const string RootNodeKey = "node:all";
        internal const string RootLeftoverTitle = "Not in the reading order";
        const string WholeStoryNodeKey = "node:whole-story";
        internal const string WholeStoryNodeTitle = "About the whole story";
        public const string NoScoreText = "·";
        const string LostPlacesSectionTitle = "Not in this story any more";

        Guid _selectedReceiptId;
        Guid? _selectedReceiptGroupId;

        [ObservableProperty]
        private BetaFeedbackReceiptVm _selectedImportedSheet;

        [ObservableProperty]
        private object _selectedRailItem;

        [ObservableProperty]
        private BetaReadingTab _selectedTab;

        [ObservableProperty]
        private bool _hasExportedReaderPackage;

        Guid? _autoAppliedReaderSheetTimelineId;
        string _sheetQuestionScopeLevelSignature;

        [ObservableProperty]
        private TimelineChooserVm _readerSheetTimelineCreator;

        const string TemplateChapterFallbackNote = "Asked about the whole story · no chapter level here";
        const string ChapterScopeName = "Every chapter";
        const string SceneLevelKey = "scene";
        const int RetentionSoftSpotCount = 2;
        const int RetentionListedStopCount = 3;
        const int RetentionMinimumPositions = 2;
        const string RetentionChartKey = "chart:retention";
        const string RetentionCaption = "Readers still reading, in story order";

        Guid _reviewBookId;
        Guid _reviewArtifactId;
        ViewerReviewSpec _reviewSpec;
        DateTimeOffset? _reviewTargetEnteredUtc;
        bool _isRestoringReviewSession;
        bool _isRestoringViewerPackagePreferences;
        (Guid, int, int)? _reviewMarkResizePreview;
        string _reviewPackagePath;
        string _previewArtifactPath;
        DispatcherDebouncer _reviewAnswerSyncDebounce;
        const string ReviewExportReadyLabel = "Download reviewed package…";
        const string ReviewExportAnywayLabel = "Download anyway…";
        int _untouchedRequiredCount;

        [ObservableProperty]
        private BetaReviewUnitVm _selectedReviewUnit;

        [ObservableProperty]
        private BetaReviewTimelineChoice _selectedReviewTimeline;

        [ObservableProperty]
        private BetaReviewLevelChoice _selectedReviewLevel;

        [ObservableProperty]
        private BetaReviewTargetVm _selectedReviewTarget;

        [ObservableProperty]
        private bool _isReviewOverall;

        [ObservableProperty]
        private bool _showResumeReviewHint;

        [ObservableProperty]
        private bool _showAnnotateReviewHint;

        [ObservableProperty]
        private bool _isImportBinOpen;

        [ObservableProperty]
        private BetaViewerBookChoice _selectedViewerBook;

        [ObservableProperty]
        private bool _readerPackageIncludeLibrary;

        [ObservableProperty]
        private bool _readerPackageIncludeWorkspace;

        MutationEvents _reviewSessionMutations;
        Elvoro.AppDomain.Project.CommandManager _reviewSessionHistory;

        const string ScopeDiagnosticLead = "Nothing here for";
        const string NothingYetText = "Nothing here yet.";
        const string CommentsDiagnosticLead = "Nothing matches";

        /// <summary>
        /// Delegates to the shared chart state store, keyed by both arguments together; the same
        /// chart under a different scope signature gets a different state.
        /// </summary>
        BetaChartViewState ChartViewState(string chartKey, string scopeSignature)
            => _chartViewStates.For(chartKey, scopeSignature);

        /// <summary>
        /// Only this class can set the peek, and the peek counts as open exactly when it is
        /// non-null.
        /// </summary>
        public BetaSnapshotPeekVm? SnapshotPeek { get; private set; }
        public bool SnapshotPeekIsOpen => SnapshotPeek is not null;

        /// <summary>
        /// The generator exposes this method as CloseSnapshotPeekCommand. SnapshotPeek is a plain
        /// property rather than a generated one, so it raises its own notifications.
        /// SnapshotPeekIsOpen is computed from it, so it needs a separate notification or bindings
        /// to it would keep showing the peek as open.
        /// </summary>
        [RelayCommand]
        private void CloseSnapshotPeek()
        {
            SnapshotPeek = null;
            OnPropertyChanged(nameof(SnapshotPeek));
            OnPropertyChanged(nameof(SnapshotPeekIsOpen));
        }

        /// <summary>
        /// Joins the bucket target ids in their given order, so buckets for targets A then B give
        /// "A,B", the same targets in reverse order give a different signature, and an empty list
        /// gives an empty string.
        /// </summary>
        static string AxisSignature(IReadOnlyList<FeedbackBucket> buckets)
            => string.Join(",", buckets.Select(bucket => bucket.TargetId));

        /// <summary>
        /// The group ids are sorted before joining, so the signature does not depend on the set's
        /// enumeration order. A null route id interpolates as nothing, so groups {g2, g1} with no
        /// route give "g1,g2|".
        /// </summary>
        private string PageScopeSignature
            => $"{string.Join(",", _resultsSelectedGroupIds.OrderBy(groupId => groupId))}|{_selectedStoryRouteId}";

        /// <summary>
        /// A null group id applies no group filter and spans every receipt. The result is a
        /// materialized list, so later changes to receipts or hidden readers don't alter a list a
        /// caller already holds.
        /// </summary>
        IReadOnlyList<BetaFeedbackReaderAnnotation> ScopedAnnotations(
            Guid? feedbackGroupId,
            bool includeHidden = false)
            => _project.BetaFeedback.Receipts
                .Where(receipt => feedbackGroupId is not { } groupId || receipt.FeedbackGroupId == groupId)
                .SelectMany(receipt => receipt.Annotations)
                .Where(annotation => includeHidden || !_hiddenReaders.Contains(annotation.ReaderName))
                .Where(IsAnnotationVisibleToActiveBook)
                .ToList();

        /// <summary>
        /// Unlike the single-id overload, there is no "all groups" case here: an empty set matches
        /// no receipt and yields an empty list.
        /// </summary>
        IReadOnlyList<BetaFeedbackReaderAnnotation> ScopedAnnotations(
            IReadOnlySet<Guid> feedbackGroupIds,
            bool includeHidden = false)
            => _project.BetaFeedback.Receipts
                .Where(receipt => feedbackGroupIds.Contains(receipt.FeedbackGroupId))
                .SelectMany(receipt => receipt.Annotations)
                .Where(annotation => includeHidden || !_hiddenReaders.Contains(annotation.ReaderName))
                .Where(IsAnnotationVisibleToActiveBook)
                .ToList();

        /// <summary>
        /// An annotation counts as in the active book if the catalog knows its scene under the
        /// active workspace. Otherwise, the scene recorded in the annotation's snapshot artifact
        /// must name the active workspace as its book.
        /// </summary>
        bool IsAnnotationVisibleToActiveBook(BetaFeedbackReaderAnnotation annotation)
        {
            var target = _targetCatalog.Find(_project.ActiveWorkspaceId, annotation.SceneId, BetaFeedbackTargetKind.Scene);
            if (target is not null)
                return true;
            // If the snapshot scene can't be read, the null-conditional leaves a null book id.
            // That id matches only when the active workspace id is also null.
            var beatBoard = ReadSnapshotScene(annotation.ArtifactId, annotation.SceneId)?.BookId;
            return beatBoard == _project.ActiveWorkspaceId;
        }

        /// <summary>
        /// Blank or whitespace-only answers are dropped before any other check. Answers with an
        /// empty target id pass whatever the route, and a null storyRouteId turns off route
        /// filtering. With route R, an answer on route S with a real target is dropped, while an
        /// answer with an empty target on route S is kept.
        /// </summary>
        IReadOnlyList<BetaFeedbackQuestionAnswer> ScopedQuestionAnswers(
            Guid? feedbackGroupId,
            Guid? storyRouteId,
            bool includeHidden = false)
            => _project.BetaFeedback.Receipts
                .Where(receipt => feedbackGroupId is not { } groupId || receipt.FeedbackGroupId == groupId)
                .SelectMany(receipt => receipt.QuestionAnswers)
                .Where(answer => !string.IsNullOrWhiteSpace(answer.Text))
                .Where(answer => includeHidden || !_hiddenReaders.Contains(answer.ReaderName))
                .Where(answer => answer.TargetId == Guid.Empty
                    || storyRouteId is not { } pathId
                    || answer.StoryRouteId == pathId)
                .Where(IsQuestionAnswerVisibleToActiveBook)
                .ToList();
    }
}
