using System.Collections.Concurrent;
using System.ComponentModel;
using Avalonia;
using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;

using Elvoro.License;

using Elvoro.Core.Analytics.Reading;

using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Workspace;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// The cadence's ticks for a <b>kind</b> of measure: one per marked target (and its
    /// position), in reading order, the chapter ones reading as Part labels and the grain
    /// names trimmed. Chapters hold a place only when no scene sits in them, so the markers
    /// span every granularity the holds resolved to.
    /// </summary>
    private static IReadOnlyList<BetaTrendMarkerVm> BuildRetentionMarkers(
        IReadOnlyList<RetentionStop> listedStops)
        => listedStops
            .Select(stop => new BetaTrendMarkerVm(
                stop.PositionIndex,
                stop.Row.MarkerLabel,
                BetaRetentionBandDisplay.MarkerColor(stop.Row.Band)))
            .ToList();

    /// <summary>
    /// The completed positions a level's curves and cadence are computed <b>at</b>, in reading
    /// order: the available ones (each holds a window, its own or its overlap with the others),
    /// so the curve's denominator and depth are the view's, not the group's as-run. Positions
    /// the window set cannot reach have no place to retell their readers from, so they are held
    /// out — their marks and their drops' target rows survive.
    /// </summary>
    private static IReadOnlyList<FeedbackBucket> ReadingOrderPositions(
        IReadOnlyList<FeedbackBucket> buckets, string levelKey)
        => BucketsAtLevel(buckets, levelKey).Where(bucket => bucket.Target.IsAvailable).ToList();

    /// <summary>
    /// Every report's holds, re-windowed at the view's level: one read per (reader, viewed
    /// position), whatever the report's as-run windows were. A reader who scored during a
    /// window at any granularity completed that slice of the story, and sliced at this level a
    /// completed window counts <b>its</b> readers at each of its assigned positions
    /// (<see cref="ScoringSliceDefinition.Windows"/> assignment keeps the duplication once per
    /// distribution) — so a hold at a coarser cut reaches the view's finer positions its points
    /// overlap, and a hold at a finer cut answers the coarser positions its parts compose.
    /// "Time reading" counts only the positions the reader also <i>reached</i> (scored at or
    /// told during) — the two are independent inputs — and a reader who marked
    /// the position without scoring it still makes the curve.
    /// </summary>
    private static IReadOnlyList<ReaderPositionRead> CollectReads(
        IReadOnlyList<FeedbackBucket> positions,
        IReadOnlySet<(Guid Target, string Reader)> markedTargets,
        IReadOnlySet<(Guid Target, string Reader)> answeredTargets)
    {
        var reads = new List<ReaderPositionRead>();
        for (var index = 0; index < positions.Count; index++)
        {
            var targetId = positions[index].TargetId;
            foreach (var entry in positions[index].Entries)
            {
                // Entries without a reader name are dropped because they cannot be matched to
                // marks or answers.
                if (string.IsNullOrWhiteSpace(entry.ReaderName))
                {
                    continue;
                }

                // Lookups use the trimmed name because both target sets were built from trimmed
                // names, so " Ana" still matches the marks and answers stored under "Ana".
                var reader = entry.ReaderName.Trim();
                // A reader reached this position if they left any score, a non-blank comment, or a
                // mark on this target. Any one of the three is enough.
                var reached = entry.MetricScores.Count > 0
                              || !string.IsNullOrWhiteSpace(entry.Comment)
                              || markedTargets.Contains((targetId, reader));
                // The index is the position's place in the list, so it lines up with curve points.
                // A reading time of zero or less becomes null rather than counting as time read.
                reads.Add(new ReaderPositionRead(
                    index,
                    entry.ReaderName,
                    reached,
                    entry.ReadingTimeSeconds <= 0 ? null : entry.ReadingTimeSeconds,
                    answeredTargets.Contains((targetId, reader))));
            }
        }

        return reads;
    }

    /// <summary>The reader names a group's marked targets arrived with, as
    /// <c>(target, name)</c> pairs.</summary>
    private IReadOnlySet<(Guid Target, string Reader)> MarkedTargetReaders(Guid feedbackGroupId)
        => ScopedAnnotations(feedbackGroupId, includeHidden: true)
            .Where(annotation => !string.IsNullOrWhiteSpace(annotation.ReaderName))
            .Select(annotation => (annotation.SceneId, annotation.ReaderName.Trim()))
            .ToHashSet();

    /// <summary>
    /// Answers with an empty target or a blank name are dropped, and names are trimmed to match the
    /// CollectReads lookup. The set keeps each (target, reader) pair once.
    /// </summary>
    private IReadOnlySet<(Guid Target, string Reader)> QuestionAnsweredTargetReaders(Guid feedbackGroupId)
        => ScopedQuestionAnswers(feedbackGroupId, _selectedStoryRouteId)
            .Where(answer => answer.TargetId != Guid.Empty)
            .Where(answer => !string.IsNullOrWhiteSpace(answer.ReaderName))
            .Select(answer => (answer.TargetId, answer.ReaderName.Trim()))
            .ToHashSet();

    /// <summary>
    /// The reading-order header above the chart — how many people the story reached, and how
    /// many of them got through it. The flattest, most alarming shape a retention curve can
    /// take (a story everyone quits a few targets in) is stated here as well as drawn: a
    /// rectangle of "my readers left" with no words attached is a finding nobody can quote.
    /// </summary>
    private static string BuildRetentionFactsText(ReadingRetentionCurve curve)
        => string.Join(" · ",
            curve.TotalReaderCount == 1 ? "1 reader" : $"{curve.TotalReaderCount:N0} readers",
            $"{curve.FinishedReaderCount:N0} of {curve.TotalReaderCount:N0} reached the end");

    /// <summary>
    /// The header's reader facts across every curve being drawn: one curve's own facts when
    /// there is one, otherwise a number that means the same thing in every shape — how many
    /// curves, and how many readers are across them. <b>Not</b> a reader count: one reader's
    /// reads are inside both of the group's curves, so summed they double-count.
    /// </summary>
    private static string BuildRetentionFactsText(IReadOnlyList<RetentionGroupCurve> groups)
    {
        if (groups.Count == 1)
        {
            return BuildRetentionFactsText(groups[0].Curve);
        }

        // This sums each curve's total. For example, groups of 12 and 8 read "2 groups · 20
        // readers across them", and the same reader may be counted in both.
        var readerSpans = groups.Sum(group => group.Curve.TotalReaderCount);
        return string.Join(" · ",
            $"{groups.Count:N0} groups",
            readerSpans == 1 ? "1 reader across them" : $"{readerSpans:N0} readers across them");
    }

    /// <summary>
    /// How many readers answered each position at the view's level: one bar per position,
    /// drawn on a percent axis owned at 100, with one darker level line per group height
    /// reached — the top line is the original count (questions fall off and readers stop in
    /// the unread, so nobody is heard from after), and every group's own line the readers
    /// still answering where that group existed — so each group's overlap visibly shrinks
    /// toward the end, and each tooltip speaks percents against its own group's count.
    /// </summary>
    private BetaTrendChartViewModel BuildRetentionChart(
        IReadOnlyList<RetentionGroupCurve> groups,
        IReadOnlyList<FeedbackBucket> positions,
        string levelKey,
        IReadOnlyList<BetaTrendMarkerVm> markers)
    {
        var axisGroups = BuildAxisGroups(positions);
        // The axis tops out at the largest group's reader total, so the tallest curve fills the
        // chart. The groups list must not be empty, because Max throws on an empty sequence.
        var chart = new BetaTrendChartViewModel(
            RetentionCaption,
            positions.Select(bucket => bucket.DisplayLabel).ToList(),
            BuildAxisLabels(positions, axisGroups.Count > 0),
            groups
                .Select(group => new BetaTrendLineVm(
                    group.Label,
                    group.Color,
                    group.Curve.Points.Select(point => (double?)point.ReaderCount).ToList()))
                .ToList(),
            " readers",
            axisGroups,
            valueCeiling: groups.Max(group => group.Curve.TotalReaderCount),
            integerValueUnits: true,
            markers: markers,
            captionDetail: "A reader counts through the last place they answered about or spent time reading.",
            configuredLayerNames: _settings.Current.StoryAxisLayerNames);
        // The saved view state is keyed by page scope, level and axis signature, so it is restored
        // only for the same set of positions.
        chart.AdoptViewState(ChartViewState(RetentionChartKey, $"{PageScopeSignature}|{levelKey}|{AxisSignature(positions)}"));
        return chart;
    }

    /// <summary>
    /// One stop where the story lost readers: the position readers stopped at, what the gap
    /// measures (and what it does not — readers who stopped are usually those who left, but
    /// someone could have read the target and stopped telling, so the sentence never claims
    /// they stopped reading), and the reader counts at the two ends of the gap. The counts are
    /// the group's full-denominator curve values, so the gap's arithmetic never has to change.
    /// </summary>
    private BetaRetentionStopRowVm BuildRetentionStopRow(
        ReadingRetentionDrop drop, ReadingRetentionCurve curve, IReadOnlyList<FeedbackBucket> positions)
    {
        // Both drop indices point into the same positions list the curve was computed over, so the
        // curve must come from these positions. For example, with 40 readers at the first position
        // and 31 at the second, the row reads "40 → 31 readers", and a lost count of 9 reads "9 of
        // 40 readers stopped here". The lost count comes from the drop and is never recomputed
        // here.
        var indicted = positions[drop.IndictedPositionIndex];
        var measured = positions[drop.MeasuredAtPositionIndex];
        var readersBefore = curve.Points[drop.IndictedPositionIndex].ReaderCount;
        var readersAfter = curve.Points[drop.MeasuredAtPositionIndex].ReaderCount;
        return new BetaRetentionStopRowVm(
            CreateTargetResult(indicted.Target),
            measured.Target.Title,
            $"{readersBefore:N0} → {readersAfter:N0} readers",
            drop.LostReaderCount == 1
                ? $"1 of {readersBefore:N0} readers stopped here"
                : $"{drop.LostReaderCount:N0} of {readersBefore:N0} readers stopped here",
            drop.Band);
    }

    public bool HasImportedSheets
        => ImportedSheets.Count > 0;

    public bool HasRecycledImports
        => RecycledImports.Count > 0;

    public string RecycledImportCountText
        => RecycledImports.Count == 1 ? "1 file" : $"{RecycledImports.Count:N0} files";

    /// <summary>Opens a project folder the author or reviewer names and returns its path; the shell owns the picker.</summary>
    public Func<Task<string?>>? ReviewProjectPickerDelegate { get; set; }

    /// <summary>Picks a downloaded package and returns its path.</summary>
    public Func<Task<string?>>? ReviewerImportDelegate { get; set; }

    /// <summary>Saves the response package; the shell owns the save dialog and its image handling.</summary>
    public Func<byte[], string, Task<string?>>? ReviewerExportDelegate { get; set; }

    /// <summary>Compiles down the viewer artifact when the author is DONE.</summary>
    public Func<Task<bool>>? ExportViewerDelegate { get; set; }
    public Func<Task<string>>? PreviewReviewDelegate { get; set; }

    /// <summary>"Manuscript, plus your Library and Workspace." — every clause reported true
    /// getting the package, never assumed.</summary>
    public string ReaderPackageContentSummary
    {
        get
        {
            var extras = new List<string>();
            if (ReaderPackageIncludeLibrary)
            {
                extras.Add("your Library");
            }

            if (ReaderPackageIncludeWorkspace)
            {
                extras.Add("your Workspace");
            }

            // With no extras this reads "A reading copy. Manuscript only."; with both it reads
            // "Manuscript, plus your Library and your Workspace."
            return extras.Count == 0
                ? "A reading copy. Manuscript only."
                : "Manuscript, plus " + string.Join(" and ", extras) + ".";
        }
    }
    public bool HasReviewProject
        => _reviewSpec is not null;
    public bool HasMultipleReviewTimelines
        => ReviewTimelines.Count > 1;
    public bool IsReviewReading
        => !IsReviewOverall;
    /// <summary>
    /// The position is shown 1-based, so the third of ten units reads "3 of 10".
    /// </summary>
    public string ReviewPositionText
        => SelectedReviewUnit is null ? string.Empty : $"{ReviewUnits.IndexOf(SelectedReviewUnit) + 1} of {ReviewUnits.Count}";
    /// <summary>
    /// Export counts as incomplete if a required blank is listed, a required item was never
    /// touched, or the reader name is blank.
    /// </summary>
    public bool HasRequiredReviewBlanks
        => ReviewGapGroups.SelectMany(group => group.Blanks).Any(blank => blank.IsRequired)
           || _untouchedRequiredCount > 0
           || IsReaderNameBlank;
    public bool HasReviewGapGroups
        => ReviewGapGroups.Count > 0;
    public string ReviewExportLabel
        => HasRequiredReviewBlanks ? ReviewExportAnywayLabel : ReviewExportReadyLabel;
    public bool IsDevelopmentSamplesAvailable => false;

    private void InitializeReviewerWorkflow()
    {
        InitializeViewerPackagePreferences();
        SeedReviewPanels();
        // Answer edits are coalesced, so the save and scorecard rebuild run once after
        // ReviewAnswerSyncDebounce of quiet. Pokes before this line are ignored through the
        // null-conditional call.
        _reviewAnswerSyncDebounce = new DispatcherDebouncer(ReviewAnswerSyncDebounce, SyncReviewAnswers);
    }

    /// <summary>The deferred half of an answer edit: durable session + (overall mode) scorecard.</summary>
    private void SyncReviewAnswers()
    {
        SaveReviewSession();
        if (IsReviewOverall)
        {
            RebuildReviewScorecard();
        }
    }

    private void OnReviewAnswerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property changes raised while a session is restored do not schedule a save of the
        // half-restored answers.
        if (_isRestoringReviewSession)
        {
            return;
        }

        _reviewAnswerSyncDebounce?.Poke();
    }

    internal BetaReviewSession? CurrentReviewSessionForTests()
        => _project.BetaReviewSessions.Find(_reviewArtifactId, _reviewBookId);

    internal void FlushPendingReviewAnswerSyncForTests()
    {
        // The pending timer is stopped first so it cannot fire a second sync after the synchronous
        // one.
        _reviewAnswerSyncDebounce?.Stop();
        SyncReviewAnswers();
    }

    /// <summary>Restores the panel split the reader last chose and tracks later layout changes.</summary>
    private void SeedReviewPanels()
    {
        // The split layout is applied only when seeding succeeds and the setting asks for it. The
        // Changed subscription comes after seeding, so the seed's own layout change is not written
        // back to settings.
        if (ReviewPanels.TrySeed() && _settings.Current.ReviewPanelSplit)
        {
            ReviewPanels.Show(EditorPanelSide.Right, EditorPanelKind.Feedback);
            ReviewPanels.SetLayout(EditorPanelLayout.GridSplit);
        }

        ReviewPanels.Changed += OnReviewPanelsChanged;
    }

    [RelayCommand]
    private void DismissResumeReviewHint()
        => ShowResumeReviewHint = false;

    [RelayCommand]
    private void DismissAnnotateReviewHint()
        => ShowAnnotateReviewHint = false;

    /// <summary>Remembers the shell's draw choice so a relaunch opens the way the reader left it.</summary>
    private void OnReviewPanelsChanged(object? sender, EventArgs e)
    {
        var split = ReviewPanels.Layout == EditorPanelLayout.GridSplit;
        var settings = _settings.Current;
        // An unchanged layout does not rewrite settings.
        if (settings.ReviewPanelSplit == split)
        {
            return;
        }

        settings.ReviewPanelSplit = split;
        _settings.Apply(settings);
    }

    private void InitializeViewerPackagePreferences()
    {
        ViewerBookChoices.Clear();
        // The "All stories" choice carries a null BookId and must stay first, because it is the
        // fallback choice.
        ViewerBookChoices.Add(new BetaViewerBookChoice(null, "All stories"));
        foreach (var workspace in _project.Workspaces)
        {
            ViewerBookChoices.Add(new BetaViewerBookChoice(workspace.Id, workspace.Name));
        }

        var exports = _settings.Current.ExportDefaults.ReaderPackageViewer ?? new ViewerExportSettings();
        // A missing or unparseable id becomes null, which selects "All stories". An id of a
        // workspace no longer in the project also falls back to the first choice.
        Guid? selectedBookId = Guid.TryParse(exports.SelectedBookId, out var id) ? id : null;
        var selected = ViewerBookChoices.FirstOrDefault(choice => choice.BookId == selectedBookId) ?? ViewerBookChoices[0];
        // While this flag is set, the setters below cannot persist a half-restored mix of old and
        // new values. The finally block clears the flag even if a setter throws.
        _isRestoringViewerPackagePreferences = true;
        try
        {
            SelectedViewerBook = selected;
            var sections = exports.IncludedSections ?? [];
            ReaderPackageIncludeLibrary = sections.Contains("Library");
            ReaderPackageIncludeWorkspace = sections.Contains("Workspace");
        }
        finally
        {
            _isRestoringViewerPackagePreferences = false;
        }

        // This is raised after the restore so the summary reflects both restored include flags.
        OnPropertyChanged(nameof(ReaderPackageContentSummary));
    }

    private void PersistViewerPackagePreferences()
    {
        if (_isRestoringGenerationPreferences || _isRestoringViewerPackagePreferences)
        {
            return;
        }

        // The settings are cloned, and the changed copy is handed to Apply instead of editing
        // Current in place.
        var settings = _settings.Current.Clone();
        var exports = settings.ExportDefaults.ReaderPackageViewer ?? new ViewerExportSettings();
        // A null id means "All stories" and round-trips back to that choice because TryParse fails
        // on null.
        exports.SelectedBookId = SelectedViewerBook?.BookId?.ToString("D");
        var included = new List<string>();
        if (ReaderPackageIncludeLibrary) included.Add("Library");
        if (ReaderPackageIncludeWorkspace) included.Add("Workspace");
        // These section names must match the ones checked when preferences are restored.
        exports.IncludedSections = included;
        settings.ExportDefaults.ReaderPackageViewer = exports;
        _settings.Apply(settings);
    }

    [RelayCommand]
    private async Task OpenReviewProject()
    {
        if (ReviewProjectPickerDelegate is null)
        {
            return;
        }

        var folder = await ReviewProjectPickerDelegate();
        // A cancelled picker returns null or blank, and nothing is loaded.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        LoadReviewArtifact(folder);
    }

    [RelayCommand(CanExecute = nameof(CanPreviewReviewProject))]
    private async Task PreviewReviewProject()
    {
        await Task.CompletedTask;
    }

    private bool CanPreviewReviewProject()
        => IsDevelopmentSamplesAvailable && PreviewReviewDelegate is not null && !IsReaderPackageBlocked;

    [RelayCommand(CanExecute = nameof(CanExportViewerArtifact))]
    private async Task ExportViewerArtifact()
    {
        var export = ExportViewerDelegate;
        if (export is null)
        {
            return;
        }

        // Only a reported success marks the package as exported.
        if (await export())
        {
            HasExportedReaderPackage = true;
        }
    }

    private bool CanExportViewerArtifact()
        => ReaderPackageBlockedReason is null;

    [RelayCommand]
    private async Task ImportReviewResponses()
    {
        // Resuming needs an open review. ResumeFromReviewedPackage throws without one.
        if (_reviewSpec is null || ReviewerImportDelegate is null)
        {
            return;
        }

        var imported = await ReviewerImportDelegate();
        if (string.IsNullOrWhiteSpace(imported))
        {
            return;
        }

        ResumeFromReviewedPackage(imported);
    }

    /// <summary>
    /// Loads a package a reviewer downloaded last time and keeps what carries over — a package
    /// for a different story leaves the open review untouched rather than half-applied.
    /// </summary>
    private void ResumeFromReviewedPackage(string packagePath)
    {
        // Callers filter blank paths first, so a blank path here is a caller error.
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        if (_reviewSpec is null)
        {
            throw new InvalidOperationException("A review package must be open before resuming.");
        }

        IReadOnlyList<ViewerResponseSet> sets;
        try
        {
            using var file = File.OpenRead(packagePath);
            using var archive = ViewerArtifactArchive.Open(file);
            // A package from a different publication returns before anything is applied, and the
            // using blocks still close the file.
            if (archive.Manifest.ArtifactId != _reviewArtifactId)
            {
                ReviewStatus = "That package is a different publication. Nothing was resumed.";
                return;
            }

            // The sets are materialized while the archive is still open, keeping only this story's
            // book.
            sets = [.. archive.ReadResponseSets().Where(set => set.BookId == _reviewBookId)];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ReviewStatus = "Could not read that reviewed package: " + exception.Message;
            return;
        }

        // Having no sets for this story and matching no targets get separate messages, so the
        // reviewer can tell the two apart.
        if (sets.Count == 0)
        {
            ReviewStatus = "That package carries no answers for this story yet.";
            return;
        }

        var applied = ApplyResponseSets(sets);
        if (applied == 0)
        {
            ReviewStatus = "Nothing in that package matched this review's targets.";
            return;
        }

        // The hint is hidden only once something was applied. The status reads "Resumed 1
        // response" for one and "Resumed 3 responses" for three.
        ShowResumeReviewHint = false;
        ReviewStatus = $"Resumed {applied:N0} response{(applied == 1 ? string.Empty : "s")} from your reviewed package.";
    }
}
