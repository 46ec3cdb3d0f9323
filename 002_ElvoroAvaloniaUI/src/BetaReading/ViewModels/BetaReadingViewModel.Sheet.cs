/*
 * Serves the beta-reading screen's imported feedback packages and the reader sheet designer.
 * Rename, move and remove actions each run one history command against `_project.BetaFeedback`.
 * Only when that command succeeds do they rebuild the summary, request a flush and post a status
 * message, in that order. Most public members are getters computed on every read from the choice
 * collections and the project store, so the `Notify*` helpers must raise their change events
 * whenever those inputs move. Sheet questions are matched to the store's `ReaderQuestions` by Id,
 * and `VanishedQuestionNote` decides which ones will not be sent; the row notes, the sheet-wide
 * count and the burden estimate all rely on it.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shell.Ribbon;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.Commands.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AppDomain.Library;

public partial class BetaReadingViewModel
{
    public void CommitFeedbackVersionRename(Guid versionId, string name)
    {
        // A null name throws before any command runs. A blank or whitespace name still goes
        // through, and the status then reads "Restored package id" instead of the trimmed new
        // name.
        ArgumentNullException.ThrowIfNull(name);
        // If the command fails, nothing else happens: no summary rebuild, no flush and no message.
        if (!ExecuteHistoryCommand(new RenameBetaFeedbackVersionCommand(
                () => _project.BetaFeedback, versionId, name)).Success) return;
        RebuildSummary();
        _requestFlush();
        _statusNotifications?.Notify(string.IsNullOrWhiteSpace(name)
            ? "Restored package id"
            : "Renamed package to '" + name.Trim() + "'");
    }

    [RelayCommand]
    private async Task MoveImportedSheets(
        IReadOnlyList<BetaFeedbackReceiptVm>? receipts)
    {
        // Duplicate rows for one receipt are collapsed by `ReceiptId`. A receipt with no group is
        // left out of `groupIds` but stays in `selected`, so it is still moved. For example, rows
        // for receipts r1, r1, r2 in groups A and B give two receipts and `groupIds` [A, B].
        if (receipts == null || receipts.Count == 0) return;
        var selected = receipts.DistinctBy(receipt => receipt.ReceiptId).ToList();
        var groupIds = selected
            .Select(receipt => _project.BetaFeedback.FindGroupForReceipt(receipt.ReceiptId))
            .Where(groupId => groupId.HasValue)
            .Select(groupId => groupId!.Value)
            .Distinct()
            .ToList();
        // If no selected receipt belongs to any group, the move is abandoned before the picker
        // opens.
        if (groupIds.Count == 0) return;
        // With one source group, that group is passed as both the default and the current group.
        // With several, the default is `Guid.Empty` and the current group is null, so the picker
        // gets no single current group.
        var destinationGroupId = await ResolveImportDestinationAsync(
            selected.Select(receipt => receipt.FileName).ToList(),
            groupIds.Count == 1 ? groupIds[0] : Guid.Empty,
            BetaImportTargetPurpose.Move,
            groupIds.Count == 1 ? groupIds[0] : null);
        // A null result means the picker was dismissed. When every source group already is the
        // destination, there is nothing to move. With mixed sources, rows already in the
        // destination are still passed along with the rest.
        if (destinationGroupId == null
            || groupIds.All(groupId => groupId == destinationGroupId)) return;
        MoveImportedSheetsTo(
            selected.Select(receipt => receipt.ReceiptId).ToArray(),
            destinationGroupId.Value);
    }

    /// <summary>
    /// Moves the receipts behind these rows to a group. One command, so one
    /// undo puts every row back.
    /// </summary>
    private void MoveImportedSheetsTo(
        IReadOnlyList<Guid> receiptIds, Guid destinationGroupId)
    {
        var result = ExecuteHistoryCommand(new MoveBetaFeedbackImportsCommand(
            () => _project.BetaFeedback, receiptIds, destinationGroupId));
        if (!result.Success) return;
        RebuildSummary();
        _requestFlush();
        // The destination name is looked up after the command has run. An id not found among
        // `Groups` is reported as "No group".
        var destination = _project.BetaFeedback.Groups
            .FirstOrDefault(group => group.Id == destinationGroupId);
        // `N0` formats the count with the current culture's digit grouping, e.g. 1234 becomes
        // "1,234" under English settings. The word "files" is used whatever the count.
        _statusNotifications?.Notify(
            $"Moved {receiptIds.Count:N0} files to "
            + $"'{(destination?.Name ?? "No group")}'");
    }

    /// <summary>
    /// Moves one imported sheet to a group.
    /// </summary>
    private void MoveImportedSheetTo(Guid receiptId, Guid destinationGroupId)
    {
        // The single-receipt counterpart of `MoveImportedSheetsTo`, with the same success gate,
        // refresh order and "No group" fallback.
        var result = ExecuteHistoryCommand(new MoveBetaFeedbackImportCommand(
            () => _project.BetaFeedback,
            receiptId,
            destinationGroupId));
        if (!result.Success) return;
        RebuildSummary();
        _requestFlush();
        var destination = _project.BetaFeedback.Groups
            .FirstOrDefault(group => group.Id == destinationGroupId);
        _statusNotifications?.Notify(
            $"Moved to '{destination?.Name ?? "No group"}'");
    }

    /// <summary>
    /// Takes the package — it and every file imported into it, as one command,
    /// so one Undo restores the whole parcel.
    /// </summary>
    [RelayCommand]
    private async Task RemoveVersionFiles(BetaFeedbackVersionNodeVm? version)
    {
        // A missing version, or one with no files, does nothing and asks nothing.
        if (version == null || version.Files.Count == 0) return;
        // The confirmation is asked only when `DestructiveConfirm` is set. If it is null, removal
        // goes ahead without asking. A false answer cancels.
        if (DestructiveConfirm != null
            && !await DestructiveConfirm(
                "Remove these files?",
                $"Remove {version.Files.Count:N0} files and their responses? "
                + "Older responses they replaced will return.",
                "Remove"))
        {
            return;
        }
        // The file count is taken before the command and the summary rebuild, so the message
        // reports the count the user was shown.
        var fileCount = version.Files.Count;
        var result = ExecuteHistoryCommand(new RemoveBetaFeedbackVersionCommand(
            () => _project.BetaFeedback, version.VersionId));
        if (!result.Success) return;
        RebuildSummary();
        _requestFlush();
        _statusNotifications?.Notify(
            fileCount == 1 ? "Removed 1 file" : $"Removed {fileCount:N0} files");
    }

    public bool IsSheetsTab => SelectedTab == BetaReadingTab.Sheets;
    public bool IsGroupsTab => SelectedTab == BetaReadingTab.Groups;
    public bool IsResultsTab => SelectedTab == BetaReadingTab.Results;
    public bool IsReviewTab => SelectedTab == BetaReadingTab.Review;

    [RelayCommand]
    private void ShowSheetsTab() => SelectedTab = BetaReadingTab.Sheets;

    [RelayCommand]
    private void ShowGroupsTab() => SelectedTab = BetaReadingTab.Groups;

    [RelayCommand]
    private void ShowResultsTab() => SelectedTab = BetaReadingTab.Results;

    [RelayCommand]
    private void ShowReviewTab() => SelectedTab = BetaReadingTab.Review;

    /// <summary>
    /// When no group summary is selected, the scope is labelled with `AllFeedbackLabel`.
    /// </summary>
    public string ScopeName =>
        SelectedFeedbackGroupSummary?.Label ?? AllFeedbackLabel;

    public string ScopeFactsText =>
        SelectedFeedbackGroupSummary?.FactsText ?? string.Empty;

    public bool IsViewingNoGroupFeedback =>
        SelectedFeedbackGroupSummary?.IsNoGroup == true;

    /// <summary>
    /// Only the first entry of `FeedbackGroupSummaries` is checked. An empty list counts as no
    /// feedback.
    /// </summary>
    public bool HasAnyFeedback =>
        FeedbackGroupSummaries.Count > 0 && FeedbackGroupSummaries[0].Tally.ResponseCount > 0;

    /// <summary>
    /// These four values are computed on read with no backing fields, so bound views refresh only
    /// when this is called after the selected summary or the summaries list changes.
    /// </summary>
    private void NotifyScopeIdentityChanged()
    {
        OnPropertyChanged(nameof(HasAnyFeedback));
        OnPropertyChanged(nameof(ScopeName));
        OnPropertyChanged(nameof(ScopeFactsText));
        OnPropertyChanged(nameof(IsViewingNoGroupFeedback));
    }


    internal int SheetQuestionScopeWalkCount { get; private set; }

    public bool HasSheetQuestions => SheetQuestions.Count > 0;
    public bool HasReaderSheetTimelines => ReaderSheetTimelineChoices.Count > 0;
    public bool HasSheetMetricChoices => SheetMetricChoices.Count > 0;

    /// <summary>Which catalog metrics the reader is asked to score.</summary>
    public IReadOnlySet<Guid> IncludedMetricKeyIds =>
        SheetMetricChoices
            .Where(choice => choice.IsIncluded)
            .Select(choice => choice.MetricKeyId)
            .ToHashSet();

    /// <summary>
    /// Only choices that are both included and required are returned, so this is always a subset of
    /// `IncludedMetricKeyIds`. Each read builds a new set.
    /// </summary>
    public IReadOnlySet<Guid> RequiredMetricKeyIds =>
        SheetMetricChoices
            .Where(choice => choice is
            {
                IsIncluded: true,
                IsRequired: true
            })
            .Select(choice => choice.MetricKeyId)
            .ToHashSet();

    public string ReaderSheetTimelineSummary
    {
        get
        {
            var selected = ReaderSheetTimelineChoices
                .Where(choice => choice.IsSelected)
                .Select(choice => choice.Name)
                .ToList();
            // Selected names ["A"] give "A", ["A", "B"] give "A + B", three or more give a count
            // such as "3 timelines", and none gives "No timelines applied".
            return selected.Count switch
            {
                0 => "No timelines applied",
                1 => selected[0],
                2 => string.Join(" + ", selected),
                _ => $"{selected.Count:N0} timelines",
            };
        }
    }

    /// <summary>
    /// The timeline part is shown only when the project has timelines; it is joined to the folder
    /// scope with " · ".
    /// </summary>
    public string ReaderSheetScopeSummary => HasTimelines
        ? ReaderSheetTimelineSummary + " · " + FolderScopeSummary
        : FolderScopeSummary;

    /// <summary>
    /// With no sheet unit selected, the label is "Every scene".
    /// </summary>
    public string ReaderSheetUnitSummary => SelectedSheetUnit?.Label ?? "Every scene";

    /// <summary>
    /// The sheet's own words for what a reader will be asked.
    /// </summary>
    public string ReaderSheetQuestionSummary
    {
        get
        {
            var ratingCount = SheetMetricChoices.Count(choice => choice.IsIncluded);
            var requiredCount = SheetMetricChoices.Count(choice => choice is
            {
                IsIncluded: true,
                IsRequired: true
            });
            // 1 included and 0 required gives "1 rating". 3 included and 1 required gives "3
            // ratings (1 required)".
            var ratings = ratingCount == 0
                ? "No ratings"
                : requiredCount == 0
                    ? $"{ratingCount:N0} rating{(ratingCount == 1 ? string.Empty : "s")}"
                    : $"{ratingCount:N0} ratings ({requiredCount:N0} required)";
            var parts = new List<string> { ratings };
            // Only questions with a non-blank prompt are counted. With 2 ratings, 1 such question
            // and comments on, the result is "2 ratings · 1 question · comments".
            var answered = AnsweredSheetQuestionCount;
            if (answered > 0)
            {
                parts.Add(answered == 1
                    ? "1 question"
                    : $"{answered:N0} questions");
            }
            if (IncludeComments) parts.Add("comments");
            if (CollectReaderFavorites) parts.Add("favorite places");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// "Answered" here means the author has typed a prompt, not that a reader replied. This counts
    /// the view rows, while the vanishing and cost counts read the store's questions.
    /// </summary>
    private int AnsweredSheetQuestionCount =>
        SheetQuestions.Count(question => !string.IsNullOrWhiteSpace(question.Prompt));

    /// <summary>
    /// What a reader receives, explained before anyone presses export.
    /// </summary>
    public string ReaderSheetRecapText
    {
        get
        {
            var metricCount = SheetMetricChoices.Count(choice => choice.IsIncluded);
            var questionCount = AnsweredSheetQuestionCount;
            // When the sheet asks for nothing at all, this fixed sentence replaces the whole
            // recap, including the timeline and scene counts.
            if (metricCount == 0 && questionCount == 0 && !IncludeComments && !CollectReaderFavorites)
            {
                return "This package asks nothing. Readers just read.";
            }

            var parts = new List<string>();
            if (HasTimelines)
            {
                var timelineCount = ReaderSheetTimelineChoices.Count(choice => choice.IsSelected);
                parts.Add(timelineCount == 1
                    ? "1 timeline"
                    : $"{timelineCount:N0} timelines");
            }
            parts.Add(EffectiveSceneCount == 1
                ? "1 scene"
                : $"{EffectiveSceneCount:N0} scenes");
            var levels = FeedbackLevelChoices
                .Where(choice => choice.IsSelected)
                .Select(choice => choice.Label)
                .ToList();
            // Every selected level label is joined with " and ", so labels A, B and C read
            // "feedback at A and B and C level".
            parts.Add(levels.Count == 0
                ? "no feedback levels"
                : "feedback at " + string.Join(" and ", levels) + " level");
            var requiredCount = SheetMetricChoices.Count(choice =>
                choice.IsIncluded && choice.IsRequired);
            parts.Add(metricCount == 0
                ? "no ratings"
                : $"{metricCount:N0} metric{(metricCount == 1 ? string.Empty : "s")} to rate "
                  + $"({requiredCount:N0} required)");
            parts.Add(questionCount switch
            {
                0 => "no questions of your own",
                1 => "1 question of your own",
                _ => $"{questionCount:N0} questions of your own",
            });
            parts.Add(IncludeComments ? "a comment box" : "no comment box");
            if (CollectReaderFavorites) parts.Add("favorite places to mark");
            // For example: "Readers get 1 timeline, 12 scenes, feedback at A level, 3 metrics to
            // rate (1 required), no questions of your own, a comment box."
            return "Readers get " + string.Join(", ", parts) + ".";
        }
    }

    /// <summary>
    /// Every unit row the sheet covers under the scope the whole sheet is
    /// going out with, used to count what questions and ratings will cost.
    /// </summary>
    private IReadOnlyList<BetaFeedbackUnitRow> InScopeTargetRows() =>
        BetaFeedbackSceneWalk.CollectDesignatedUnits(
            _project.LibraryManager,
            ActiveFolderScope,
            SelectedFeedbackSheetUnits(),
            ActiveRequiredSceneIds,
            HasFolderRestriction,
            ActiveRootSceneIds);

    /// <summary>
    /// Counts the rows whose level key equals `levelKey` under ordinal, case-sensitive comparison.
    /// </summary>
    private static int TargetCountForLevel(
        IReadOnlyList<BetaFeedbackUnitRow> rows, string levelKey) =>
        rows.Count(row => string.Equals(
            LevelKeyForRow(row),
            levelKey,
            StringComparison.Ordinal));

    /// <summary>
    /// Every included metric is scored once per in-scope row, e.g. 12 rows × 3 included metrics
    /// gives 36 scores.
    /// </summary>
    private int EstimatedReaderScoreCount =>
        InScopeTargetRows().Count *
        SheetMetricChoices.Count(choice => choice.IsIncluded);

    private int EstimatedReaderQuestionCount
    {
        get
        {
            var rows = InScopeTargetRows();
            // Blank prompts and questions with a vanishing note cost nothing. A Level-scoped
            // question costs one answer per row at its level; any other scope costs one. For
            // example, 10 rows with 4 at the question's level, one Level question plus one
            // whole-story question, give 4 + 1 = 5.
            return _project.BetaFeedback.ReaderQuestions
                .Where(question =>
                    !string.IsNullOrWhiteSpace(question.Prompt)
                    && VanishedQuestionNote(question) == null)
                .Sum(question => question.Scope == BetaReaderQuestionScope.Level
                    ? TargetCountForLevel(rows, question.ScopeLevelKey)
                    : 1);
        }
    }

    /// <summary>
    /// What each reader is being asked for, right now, on the Sheet tab — so
    /// turning on one more "Level" question says what it costs before anyone
    /// exports.
    /// </summary>
    public string ReaderBurdenText
    {
        get
        {
            var scoreCount = EstimatedReaderScoreCount;
            var questionCount = EstimatedReaderQuestionCount;
            var scores = scoreCount == 1 ? "1 score" : $"{scoreCount:N0} scores";
            var questions = questionCount == 1 ? "1 question" : $"{questionCount:N0} questions";
            return $"Asks each reader for about {scores} and {questions}.";
        }
    }

    /// <summary>
    /// The selected viewer book's id is passed only when a book is selected; otherwise null is
    /// passed. A null result means nothing is missing.
    /// </summary>
    public string? ReaderPackageBlockedReason =>
        ViewerReviewSpecFactory.DescribeMissingConfiguration(
            _project,
            _settings.Current,
            SelectedViewerBook?.BookId is { } bookId
                ? new[] { bookId }
                : null);

    public bool IsReaderPackageBlocked => ReaderPackageBlockedReason != null;

    /// <summary>
    /// The refusal, with its reason, is only shown where development samples
    /// are available.
    /// </summary>
    public bool IsPreviewRefusalVisible =>
        IsDevelopmentSamplesAvailable && IsReaderPackageBlocked;

    /// <summary>
    /// Besides refreshing the three readiness properties, this makes the export and preview
    /// commands re-evaluate whether they can run.
    /// </summary>
    private void NotifyReaderPackageReadiness()
    {
        OnPropertyChanged(nameof(ReaderPackageBlockedReason));
        OnPropertyChanged(nameof(IsReaderPackageBlocked));
        OnPropertyChanged(nameof(IsPreviewRefusalVisible));
        ExportViewerArtifactCommand.NotifyCanExecuteChanged();
        PreviewReviewProjectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The creator is built before the choices are reconciled, and questions are rebuilt last from
    /// the current settings.
    /// </summary>
    private void InitializeReaderSheetTimelines()
    {
        ReaderSheetTimelineCreator = BuildReaderSheetTimelineCreator();
        ReconcileReaderSheetTimelineChoices();
        RebuildSheetQuestions(_settings.Current);
    }

    private TimelineChooserVm BuildReaderSheetTimelineCreator() =>
        TimelineChooserVm.BuildWithForkGroups(
            _project.WorkspaceManager,
            _project.TimelineManager,
            OnReaderSheetTimelineCreated,
            NoTimelineLabel,
            hasBaseEntry: false);

    private void OnReaderSheetTimelineCreated(Elvoro.AppDomain.Workspace.Timelines.TimelineView? timeline)
    {
        // A null timeline leaves the selection untouched.
        if (timeline == null) return;
        var selected = ReaderSheetTimelineChoices
            .Where(choice => choice.IsSelected)
            .Select(choice => choice.TimelineId)
            .ToHashSet();
        // A new timeline replaces the auto-applied one only when that was the sole selection.
        // Otherwise it is added alongside: {auto} becomes {new}, while {auto, X} becomes {auto, X,
        // new}. The auto-applied marker is cleared in both cases.
        if (_autoAppliedReaderSheetTimelineId is { } oldAutomaticId
            && selected.Count == 1
            && selected.Contains(oldAutomaticId))
        {
            selected.Remove(oldAutomaticId);
        }
        _autoAppliedReaderSheetTimelineId = null;
        selected.Add(timeline.Id!.Value);
        // The selection is persisted first, and the choices are then reconciled so the rows
        // reflect it.
        PersistReaderSheetSelections(selected.ToList());
        ReconcileReaderSheetTimelineChoices();
    }

    /// <summary>
    /// Timelines and metric choices are refreshed before the questions, whose notes and costs read
    /// the level and place state.
    /// </summary>
    public void PrepareReaderSheet()
    {
        ReconcileReaderSheetTimelineChoices();
        RebuildSheetMetricChoices();
        RebuildSheetQuestions(_settings.Current);
    }

    /// <summary>
    /// The sheet's own questions, reconciled by Id. "Same Id, same row" is the
    /// whole point of making them data with identity: while the author is mid
    /// sentence the row they are typing in does not get replaced, because
    /// nothing has actually changed about that question.
    /// </summary>
    private void RebuildSheetQuestions(UserSettings preferences, bool forceScopeRebuild = true)
    {
        // Scopes come first because `ResolveSheetQuestionScope` and `VanishedQuestionNote`, called
        // in both the create and update callbacks, read `SheetQuestionScopes`.
        RebuildSheetQuestionScopes(preferences, forceScopeRebuild);
        CollectionSync.ReconcileById(
            SheetQuestions,
            _project.BetaFeedback.ReaderQuestions,
            question => question.Id,
            row => row.QuestionId,
            CreateSheetQuestionRow,
            (question, row) =>
            {
                // An existing row is updated in place and returned, so a row being edited keeps
                // its identity.
                row.SyncFromStore(
                    question.Prompt,
                    ResolveSheetQuestionScope(question),
                    VanishedQuestionNote(question));
                return row;
            });
        NotifySheetQuestionState();
    }

    private BetaReaderQuestionVm CreateSheetQuestionRow(Elvoro.AppDomain.BetaReading.BetaReaderQuestion question)
    {
        // Every row shares the same `SheetQuestionScopes` list and remove command. Subscribing to
        // `Changed` here lets edits on the row reach the view model.
        var row = new BetaReaderQuestionVm(
            question.Id,
            question.Prompt,
            ResolveSheetQuestionScope(question),
            VanishedQuestionNote(question),
            SheetQuestionScopes,
            RemoveSheetQuestionCommand);
        row.Changed += OnSheetQuestionChanged;
        return row;
    }

    /// <summary>
    /// Null when the question will actually be asked. Otherwise the reason,
    /// shown on the row itself: the question stays in the sheet, but no
    /// reader will be asked it.
    ///
    /// Two cases, in this order: a question at a level whose answers are off,
    /// and a question at one place that is no longer among the sheet's places.
    /// </summary>
    private string? VanishedQuestionNote(Elvoro.AppDomain.BetaReading.BetaReaderQuestion question)
    {
        // Questions scoped to the whole story are always sent, so they skip the level and place checks.
        // Every other scope is tied to a feedback level, so that check comes first and names the
        // level even for a Target question.
        if (question.Scope == BetaReaderQuestionScope.WholeStory) return null;
        // The level is matched by key with ordinal comparison. A key with no matching choice
        // counts as an unselected level and is named "that level" in the note.
        var level = FeedbackLevelChoices.FirstOrDefault(choice =>
            string.Equals(choice.Key, question.ScopeLevelKey, StringComparison.Ordinal));
        if (level == null || !level.IsSelected)
        {
            return "Won't be sent · " + (level?.Label ?? "that level") + " answers are off";
        }
        // This is only reached when the level is selected. A Target question whose target is absent
        // from the current scopes stays in the sheet, but no reader is asked it.
        if (question.Scope == BetaReaderQuestionScope.Target
            && SheetQuestionScopes.All(scope => scope.TargetId != question.ScopeTargetId))
        {
            return "Won't be sent · that place is no longer in this story";
        }
        return null;
    }

    /// <summary>
    /// Counts store questions with a non-blank prompt that have a note. Blank questions never count
    /// as vanishing.
    /// </summary>
    private int VanishingSheetQuestionCount =>
        _project.BetaFeedback.ReaderQuestions.Count(question =>
            !string.IsNullOrWhiteSpace(question.Prompt)
            && VanishedQuestionNote(question) != null);

    /// <summary>
    /// The sheet-wide statement of the same fact the per-row note makes.
    /// </summary>
    public string? VanishingQuestionSummary => VanishingSheetQuestionCount switch
    {
        0 => null,
        1 => "1 question won't be sent.",
        var count => $"{count:N0} questions won't be sent."
    };

    public bool HasVanishingQuestions => VanishingQuestionSummary != null;
}
