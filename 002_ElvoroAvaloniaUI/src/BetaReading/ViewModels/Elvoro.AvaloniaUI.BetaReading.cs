/*
 * Maintains the beta-reader question sheet: its scope choices, its questions, and the metric and
 * timeline picks that go onto a reader sheet. It also builds a reading-retention view from
 * feedback buckets. Question edits become commands run through ExecuteHistoryCommand, and
 * _requestFlush is called only when a command succeeds. Selection changes go through
 * PersistReaderSheetSelections, which does nothing while _isRestoringGenerationPreferences is set,
 * so restoring checkboxes from the project does not write them back. Observable lists are updated
 * with CollectionSync.SyncInPlace instead of being replaced.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CommunityToolkit.Mvvm.Input;
    using Elvoro.AppDomain.BetaReading;
    using Elvoro.AppDomain.Metrics;
    using Elvoro.AppDomain.Project;
    using Elvoro.AppDomain.Settings;
    using Elvoro.AvaloniaUI.Mvvm;
    using Elvoro.AvaloniaUI.Shell;
    using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
    using Elvoro.Commands.AppDomain.BetaReading;
    using Elvoro.Core.Analytics.Reading;
    using Elvoro.Core.Ids;
    using Elvoro.Core.Support.BaseClasses;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// Rebuilds the scope choices — whole story, then one per level, then one
    /// per selected target. Unless a rebuild is forced, the existing list is
    /// left untouched when the selected levels have not changed since the
    /// last build.
    /// </summary>
    private void RebuildSheetQuestionScopes(UserSettings preferences, bool forceRebuild = true)
    {
        IReadOnlyList<BetaFeedbackSheetUnit> selectedSheetUnits = SelectedFeedbackSheetUnits();
        // The signature is the level keys sorted ordinally and joined by '|', so selecting
        // "layer:2" then "layer:1" gives "layer:1|layer:2", the same as the reverse order.
        string levelSignature = string.Join('|', selectedSheetUnits
            .Select(unit => unit.LevelKey)
            .OrderBy(key => key, StringComparer.Ordinal));
        // The skip needs all three conditions: the caller passes forceRebuild false, the list is
        // non-empty, and the signature matches. An empty list is always rebuilt, and because the
        // default is true, callers must pass false explicitly to allow the skip.
        if (!forceRebuild && SheetQuestionScopes.Count > 0 &&
            string.Equals(levelSignature, _sheetQuestionScopeLevelSignature, StringComparison.Ordinal))
            return;
        // Counts only real rebuilds; an early return above leaves it unchanged.
        SheetQuestionScopeWalkCount++;
        _sheetQuestionScopeLevelSignature = levelSignature;
        // SheetQuestionScopes is handed to the question editor by reference,
        // so it is synced in place rather than replaced.
        List<BetaReaderQuestionScopeVm> candidates = [BetaReaderQuestionScopeVm.WholeStory];
        // Levels are de-duplicated by key, and TryAdd keeps the name of the first row seen for
        // each key.
        Dictionary<string, string> orderedLevels = new(StringComparer.Ordinal);
        List<BetaReaderQuestionScopeVm> targetScopes = [];
        IReadOnlyList<BetaFeedbackUnitRow> sheetUnits = BetaFeedbackSceneWalk.CollectDesignatedUnits(
            _project.LibraryManager,
            null,
            selectedSheetUnits,
            null,
            false,
            null);
        foreach (BetaFeedbackUnitRow unit in sheetUnits)
        {
            string levelKey = LevelKeyForRow(unit);
            // Scenes are always named "Scene"; other rows are named from their folder depth using
            // the user's layer names, matching the "layer:N" key from LevelKeyForRow.
            string levelName = unit.Kind == BetaFeedbackTargetKind.Scene
                ? "Scene"
                : StoryAxisLayerSettings.DisplayName(unit.FolderPath.Count, preferences.StoryAxisLayerNames);
            orderedLevels.TryAdd(levelKey, levelName);
            // Every row adds its own target scope, even when several rows share a level.
            targetScopes.Add(BetaReaderQuestionScopeVm.ForTarget(levelKey, levelName, unit.TargetId, unit.Title, unit.FolderPath));
        }
        candidates.AddRange(orderedLevels.Select(level => BetaReaderQuestionScopeVm.ForLevel(level.Key, level.Value)));
        candidates.AddRange(targetScopes);
        // Order is significant: whole-story first, then each level, then
        // each target.
        CollectionSync.SyncInPlace(SheetQuestionScopes, candidates);
    }

    /// <summary>
    /// Resolves a stored question's scope to the live instance the editor is
    /// listing. A question whose target or level is no longer listed falls
    /// back to the whole story.
    /// </summary>
    private BetaReaderQuestionScopeVm ResolveSheetQuestionScope(BetaReaderQuestion question)
    {
        // A Target question whose target is no longer listed skips the Level branch and falls
        // through to the whole story.
        if (question.Scope == BetaReaderQuestionScope.Target)
        {
            BetaReaderQuestionScopeVm target = SheetQuestionScopes
                .FirstOrDefault(scope => scope.TargetId == question.ScopeTargetId);
            if (target is not null)
                return target;
        }
        if (question.Scope == BetaReaderQuestionScope.Level)
        {
            // Level scopes are told apart from target scopes by an empty TargetId, so a target
            // that shares the level key is never matched here.
            BetaReaderQuestionScopeVm level = SheetQuestionScopes.FirstOrDefault(scope =>
                scope.TargetId == Guid.Empty && scope.LevelKey == question.ScopeLevelKey);
            if (level is not null)
                return level;
        }
        return BetaReaderQuestionScopeVm.WholeStory;
    }

    [RelayCommand]
    private void AddSheetQuestion()
    {
        // A new question is written with the same Set command used for edits, with a fresh id, an
        // empty prompt and whole-story scope with no level key or target.
        ExecuteSheetQuestionCommand(new SetBetaReaderQuestionCommand(
            () => _project.BetaFeedback,
            Guid.NewGuid(), string.Empty,
            BetaReaderQuestionScope.WholeStory, string.Empty, Guid.Empty));
    }

    [RelayCommand]
    private void InsertQuestionTemplateSet(BetaQuestionTemplateSet set)
    {
        if (set is null) return;
        // Scopes are resolved once, and scopes, questions and set.Questions stay index-aligned, so
        // scopes[i] and questions[i] both belong to the i-th template entry.
        List<BetaReaderQuestionScopeVm> scopes = [.. set.Questions.Select(entry => ResolveTemplateScope(entry.Scope))];
        List<BetaReaderQuestion> questions = [.. set.Questions.Select((entry, index) => BuildStoredQuestion(Guid.NewGuid(), entry.Prompt, scopes[index]))];
        // Collects the ids of questions whose template asked for the chapter level but resolved to
        // the shared WholeStory instance because no matching chapter level scope is listed.
        HashSet<Guid> fallbackIds = [.. set.Questions
            .Select((entry, index) => (TemplateScope: entry.Scope, questions[index].Id, Scope: scopes[index]))
            .Where(row => row.TemplateScope == BetaQuestionTemplateScope.ChapterLevel && ReferenceEquals(row.Scope, BetaReaderQuestionScopeVm.WholeStory))
            .Select(row => row.Id)];
        // The whole set goes in as one command. Notes are attached only if that command succeeded
        // and at least one question fell back.
        if (!ExecuteSheetQuestionCommand(new InsertBetaReaderQuestionSetCommand(() => _project.BetaFeedback, questions)) ||
            fallbackIds.Count == 0)
        {
            return;
        }
        // Rows are found by question id in SheetQuestions, so a question that has no row there
        // gets no note.
        foreach (BetaReaderQuestionVm row in SheetQuestions.Where(row => fallbackIds.Contains(row.QuestionId)))
        {
            row.SetInsertFallbackNote(TemplateChapterFallbackNote);
        }
    }

    /// <summary>
    /// Only ChapterLevel is mapped to a level: the first Level scope whose name matches
    /// ChapterScopeName, ignoring case. Every other template scope, and a chapter scope with no
    /// match, becomes the whole story.
    /// </summary>
    private BetaReaderQuestionScopeVm ResolveTemplateScope(BetaQuestionTemplateScope scope)
        => scope switch
        {
            BetaQuestionTemplateScope.ChapterLevel => SheetQuestionScopes.FirstOrDefault(candidate =>
                candidate.Kind == BetaReaderQuestionScope.Level &&
                candidate.Name.Equals(ChapterScopeName, StringComparison.OrdinalIgnoreCase))
                    ?? BetaReaderQuestionScopeVm.WholeStory,
            _ => BetaReaderQuestionScopeVm.WholeStory
        };

    [RelayCommand]
    private void RemoveSheetQuestion(BetaReaderQuestionVm question)
    {
        if (question is null)
            return;

        ExecuteSheetQuestionCommand(
            new RemoveBetaReaderQuestionCommand(() => _project.BetaFeedback, question.QuestionId));
    }

    /// <summary>
    /// Any change on a question row rewrites the whole question, flattening its current scope
    /// through BuildStoredQuestion. Senders that are not question rows are ignored.
    /// </summary>
    private void OnSheetQuestionChanged(object sender, EventArgs e)
    {
        if (sender is not BetaReaderQuestionVm question)
            return;

        BetaReaderQuestion stored = BuildStoredQuestion(question.QuestionId, question.Prompt, question.Scope);
        ExecuteSheetQuestionCommand(new SetBetaReaderQuestionCommand(
            () => _project.BetaFeedback,
            stored.Id, stored.Prompt, stored.Scope, stored.ScopeLevelKey, stored.ScopeTargetId));
    }

    private static BetaReaderQuestion BuildStoredQuestion(Guid questionId, string prompt, BetaReaderQuestionScopeVm scope)
        => new(
            questionId,
            prompt,
            scope.Kind,
            scope.LevelKey,
            scope.TargetId);

    /// <summary>
    /// On failure it returns false without flushing; InsertQuestionTemplateSet relies on this
    /// result to decide whether to add fallback notes.
    /// </summary>
    private bool ExecuteSheetQuestionCommand(Core.CommandCore.Command command)
    {
        if (!ExecuteHistoryCommand(command).Success)
            return false;
        _requestFlush();
        return true;
    }

    private void NotifySheetQuestionState()
    {
        OnPropertyChanged(nameof(HasSheetQuestions));
        OnPropertyChanged(nameof(ReaderSheetQuestionSummary));
        OnPropertyChanged(nameof(ReaderSheetRecapText));
        OnPropertyChanged(nameof(VanishingQuestionSummary));
        OnPropertyChanged(nameof(HasVanishingQuestions));
        OnPropertyChanged(nameof(ReaderBurdenText));
        NotifyReaderPackageReadiness();
    }

    /// <summary>
    /// Scenes share SceneLevelKey at any depth, while other rows are keyed by folder depth, so a
    /// row with a three-entry FolderPath gets "layer:3".
    /// </summary>
    private static string LevelKeyForRow(BetaFeedbackUnitRow row)
    {
        return row.Kind == BetaFeedbackTargetKind.Scene
            ? SceneLevelKey
            : $"layer:{row.FolderPath.Count}";
    }

    private void RebuildSheetMetricChoices()
    {
        HashSet<Guid> excluded = [.. _project.BetaFeedback.ReaderSheetSelections.ExcludedMetricKeyIds];
        HashSet<Guid> required = [.. _project.BetaFeedback.ReaderSheetSelections.RequiredMetricKeyIds];
        // Each registry metric is included unless its id is excluded, and is required only if it
        // is both required and not excluded, so an id in both lists shows as excluded and not
        // required.
        List<BetaSheetMetricChoiceVm> choices = [.. _project.LibraryManager.MetricRegistry.Keys.Items.Select(metric => new BetaSheetMetricChoiceVm(
            metric.Id.Value,
            metric.Name,
            metric.Min,
            metric.Max,
            !excluded.Contains(metric.Id.Value),
            required.Contains(metric.Id.Value) && !excluded.Contains(metric.Id.Value),
            OnSheetMetricSelectionChanged))];
        CollectionSync.SyncInPlace(SheetMetricChoices, choices);
        OnPropertyChanged(nameof(HasSheetMetricChoices));
        OnPropertyChanged(nameof(ReaderSheetQuestionSummary));
        OnPropertyChanged(nameof(ReaderSheetRecapText));
    }

    /// <summary>
    /// Passed as the change callback to every metric choice. It persists with no timeline ids, so
    /// the stored timeline list is kept as it is.
    /// </summary>
    private void OnSheetMetricSelectionChanged()
    {
        OnPropertyChanged(nameof(ReaderSheetQuestionSummary));
        OnPropertyChanged(nameof(ReaderSheetRecapText));
        OnPropertyChanged(nameof(ReaderBurdenText));
        PersistReaderSheetSelections();
    }

    private void ReconcileReaderSheetTimelineChoices()
    {
        // Applied ids are read from the project before the choosers reconcile, and this snapshot
        // is what gets pruned below.
        HashSet<Guid> appliedIds = [.. _project.BetaFeedback.ReaderSheetSelections.TimelineIds];
        TimelineChooser?.ReconcileFromProject();
        ReaderSheetTimelineCreator?.ReconcileFromProject();
        HashSet<FocusId> liveFocusIds = [.. _project.WorkspaceManager.GetAllFocuses().Select(focus => focus.Id)];
        // A timeline is offered only if it has a non-blank custom title.
        List<(Guid Id, string Name)> recognizedTimelines = [.. _project.TimelineManager.Entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.CustomTitle))
            // A look that points at a focus which no longer exists is never
            // offered to or applied to a reader sheet.
            .Where(entry => entry.PickedChoiceFocusIds.All(liveFocusIds.Contains))
            .Select(entry => (entry.Id.Value, entry.CustomTitle))];
        HashSet<Guid> liveIds = [.. recognizedTimelines.Select(entry => entry.Id)];
        // Drops applied ids that are no longer offered; the count decides whether the result must
        // be saved.
        int pruned = appliedIds.RemoveWhere(id => !liveIds.Contains(id));
        // With two or more offered timelines and none applied, the first is applied and remembered
        // as automatic. With exactly one offered timeline, nothing is applied. For example, three
        // offered and none applied leads to the first one being checked.
        bool appliedFirst = recognizedTimelines.Count > 1 && appliedIds.Count == 0;
        if (appliedFirst)
        {
            appliedIds.Add(recognizedTimelines[0].Id);
            _autoAppliedReaderSheetTimelineId = recognizedTimelines[0].Id;
        }

        List<BetaReaderSheetTimelineChoiceVm> choices = [.. recognizedTimelines
            .Select(entry => new BetaReaderSheetTimelineChoiceVm(
                entry.Id,
                entry.Name,
                appliedIds.Contains(entry.Id),
                OnReaderSheetTimelineSelectionChanged))];
        CollectionSync.SyncInPlace(ReaderSheetTimelineChoices, choices);

        // Saves only when pruning or auto-applying changed the set, passing the ids explicitly
        // because the stored list is now out of date.
        if (pruned > 0 || appliedFirst)
            PersistReaderSheetSelections([.. appliedIds]);
        NotifyReaderSheetTimelineState();
    }

    private void OnReaderSheetTimelineSelectionChanged()
    {
        // A checkbox click is an explicit choice, so the automatically
        // applied look is no longer tracked.
        _autoAppliedReaderSheetTimelineId = null;
        // Saves exactly the timelines that are checked now.
        PersistReaderSheetSelections([.. ReaderSheetTimelineChoices
            .Where(choice => choice.IsSelected)
            .Select(choice => choice.TimelineId)]);
        NotifyReaderSheetTimelineState();
    }

    /// <summary>
    /// A null timelineIds keeps the stored timeline list.
    /// </summary>
    private void PersistReaderSheetSelections(IReadOnlyList<Guid> timelineIds = null)
    {
        // Returns early while RefreshReaderSheetTimelineSelection is setting checkboxes, so those
        // programmatic changes are not recorded as user edits.
        if (_isRestoringGenerationPreferences)
            return;

        // The whole selection is rebuilt from current view-model state: excluded metrics are those
        // not included, required metrics are those both included and required, and level keys come
        // from the selected sheet units.
        BetaReaderSheetSelections selections = new(
            timelineIds ?? _project.BetaFeedback.ReaderSheetSelections.TimelineIds,
            [.. SheetMetricChoices.Where(choice => !choice.IsIncluded).Select(choice => choice.MetricKeyId)],
            [.. SheetMetricChoices.Where(choice => choice is not null && choice.IsIncluded && choice.IsRequired).Select(choice => choice.MetricKeyId)],
            [.. SelectedFeedbackSheetUnits().Select(unit => unit.LevelKey)],
            CollectReaderFavorites);
        if (!ExecuteHistoryCommand(new SetBetaReaderSheetSelectionsCommand(() => _project.BetaFeedback, selections)).Success)
            return;

        _requestFlush();
    }

    private void RefreshReaderSheetTimelineSelection()
    {
        HashSet<Guid> appliedIds = [.. _project.BetaFeedback.ReaderSheetSelections.TimelineIds];
        // The flag is cleared in finally, so a throwing setter cannot leave persistence switched
        // off.
        _isRestoringGenerationPreferences = true;
        try
        {
            foreach (BetaReaderSheetTimelineChoiceVm choice in ReaderSheetTimelineChoices)
                choice.IsSelected = appliedIds.Contains(choice.TimelineId);
        }
        finally
        {
            _isRestoringGenerationPreferences = false;
        }
        NotifyReaderSheetTimelineState();
    }

    private void NotifyReaderSheetTimelineState()
    {
        OnPropertyChanged(nameof(HasReaderSheetTimelines));
        OnPropertyChanged(nameof(ReaderSheetTimelineSummary));
        OnPropertyChanged(nameof(ReaderSheetScopeSummary));
        OnPropertyChanged(nameof(ReaderSheetRecapText));
        OnPropertyChanged(nameof(ReaderBurdenText));
        NotifyReaderPackageReadiness();
    }

    private BetaRetentionReadingVm BuildRetentionReading(
        IReadOnlyList<FeedbackBucket> buckets,
        string levelKey)
    {
        IReadOnlyList<FeedbackBucket> positions = ReadingOrderPositions(buckets, levelKey);
        // Returns null when there are fewer than RetentionMinimumPositions reading-order
        // positions.
        if (positions.Count < RetentionMinimumPositions)
            return null;
        List<RetentionGroupCurve> groupCurves = [.. ResultsGroupChoices
            .Where(choice => choice.IsEnabled && choice.IsChecked)
            .Select((choice, index) =>
            {
                IReadOnlyList<FeedbackBucket> groupBuckets = BucketsForGroup(positions, choice.GroupId);
                ReadingRetentionCurve curve = ReadingRetentionCalculator.Compute(
                    positions.Count,
                    CollectReads(groupBuckets, MarkedTargetReaders(choice.GroupId), QuestionAnsweredTargetReaders(choice.GroupId)),
                    ReadingRetentionOptions.Default);
                // The index counts only enabled, checked groups and starts colours at index + 2.
                // Groups with no readers are removed after colours are assigned, so the remaining
                // groups keep their colours.
                return new RetentionGroupCurve(choice.GroupId, choice.Label, BetaReaderPalette.ColorFor(index + 2), curve);
            })
            .Where(group => group.Curve.TotalReaderCount > 0)];
        if (groupCurves.Count == 0)
            return null;

        // Drop stops are listed only when exactly one group curve remains; with several groups the
        // list is empty and the chart gets no stop markers.
        List<RetentionStop> stops = groupCurves.Count == 1
            ? [.. groupCurves[0].Curve.Drops
                .Take(RetentionListedStopCount)
                .Select(drop => new RetentionStop(
                    drop.IndictedPositionIndex,
                    BuildRetentionStopRow(drop, groupCurves[0].Curve, positions)))]
            : [];
        BetaTrendChartViewModel chart = BuildRetentionChart(groupCurves, positions, levelKey, BuildRetentionMarkers(stops));
        // The first stop becomes the headline row, or null when there are none, and the remaining
        // stops are listed after it.
        return new BetaRetentionReadingVm(
            BuildRetentionFactsText(groupCurves),
            chart,
            stops.Count == 0 ? null : stops[0].Row,
            [.. stops.Skip(1).Select(stop => stop.Row)]);
    }
}
}
