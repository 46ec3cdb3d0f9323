using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Core.Analytics.Divergence;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Persistence.ViewerArtifact;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    private void OpenImportedScenePeek(BetaFeedbackImportReceipt receipt, Guid artifactId,
        Guid sceneId, string title, string positionText)
    {
        ReviewSnapshotScene? frozen = ReadSnapshotScene(artifactId, sceneId);
        string? live = FindLiveSceneText(sceneId);
        // When the scene still exists live, the caller's title wins; only when the live scene is
        // gone does the frozen snapshot's own title stand in, and the caller's title is the last
        // resort when neither has one.
        string resolvedTitle = live is null ? frozen?.Title ?? title : title;
        string path = frozen?.StoryPath ?? positionText;
        string readersText = string.Join(", ", receipt.ReaderNames);
        var marks = receipt.Annotations
            .Where(annotation => annotation.SceneId == sceneId)
            .Select(annotation => new BetaPeekMark(annotation.AnnotationId, annotation.ArtifactId,
                annotation.ReaderName, annotation.Excerpt, annotation.Comment,
                annotation.Start, annotation.Length,
                annotation.Reaction.IsStamped() && !annotation.HasComment))
            .ToList();
        // The last argument lets the peek pull the same scene's prose out of another artifact by
        // id without reaching back into this view model.
        SnapshotPeek = new BetaSnapshotPeekVm(resolvedTitle, path,
            readersText, frozen?.Text, live, CloseSnapshotPeekCommand, _settings, marks,
            artifactId, Guid.Empty, candidateArtifactId => ReadSnapshotSceneText(candidateArtifactId, sceneId));
        OnPropertyChanged(nameof(SnapshotPeek));
        OnPropertyChanged(nameof(SnapshotPeekIsOpen));
    }

    /// <summary>Reads a failed band's own prose out of the frozen snapshot it was imported from. No live-text
    /// fallback: the peek shows the frozen prose only.</summary>
    private void OpenOrphanSnapshotPeek(Guid artifactId, Guid targetId, string title)
    {
        string? text = ReadSnapshotSceneText(artifactId, targetId);
        SnapshotPeek = new BetaSnapshotPeekVm(string.IsNullOrWhiteSpace(title) ? LostPlacesSectionTitle : title,
            string.Empty, string.Empty, text, null, CloseSnapshotPeekCommand, _settings);
        OnPropertyChanged(nameof(SnapshotPeek));
        OnPropertyChanged(nameof(SnapshotPeekIsOpen));
    }

    /// <summary>The Peek command for one failure band, or null when no readable snapshot backs this group.
    /// <see cref="HasSnapshot"/> is the cheap existence gate, so a missing snapshot shows no Peek control
    /// at all.</summary>
    private ICommand? BuildOrphanPeekCommand(Guid artifactId, Guid targetId, string title)
    {
        if (!HasSnapshot(artifactId)) return null;
        return new RelayCommand(() => OpenOrphanSnapshotPeek(artifactId, targetId, title));
    }

    /// <summary>True when the imported artifact's snapshot exists in the project's store; each artifact's
    /// existence is checked once and remembered until <see cref="ForgetRetainedSnapshots"/> clears it.</summary>
    private bool HasSnapshot(Guid artifactId)
    {
        if (artifactId == Guid.Empty || ProjectRoot is null) return false;
        // Both outcomes are cached, so a missing or unreadable snapshot is not looked for again
        // until the cache is cleared.
        if (_retainedSnapshots.TryGetValue(artifactId, out bool known)) return known;
        bool retained;
        // An I/O, access or argument failure while probing the store counts as no snapshot, which
        // hides the Peek control instead of surfacing an error.
        try { retained = new ReviewSnapshotStore(ProjectRoot).Contains(artifactId); }
        catch (Exception exception) when (exception is System.IO.IOException
            or UnauthorizedAccessException or ArgumentException) { retained = false; }
        _retainedSnapshots[artifactId] = retained;
        return retained;
    }

    private void ForgetRetainedSnapshots()
    {
        _retainedSnapshots.Clear();
        // The prose reader keeps its own cache, so both caches are dropped together to keep
        // existence checks and read text in step.
        _snapshotProse?.Forget();
    }

    /// <summary>Reads one scene's text out of a snapshot artifact, or null when there is no snapshot prose
    /// reader or the scene can't be found.</summary>
    private string? ReadSnapshotSceneText(Guid artifactId, Guid sceneId)
        => SnapshotProse()?.SceneText(artifactId, sceneId);

    /// <summary>The frozen scene (its text, title and story path together) out of a snapshot artifact, or
    /// null when it can't be read (see <see cref="OpenImportedScenePeek"/>).</summary>
    private ReviewSnapshotScene? ReadSnapshotScene(Guid artifactId, Guid sceneId)
        => SnapshotProse()?.Scene(artifactId, sceneId);

    private ReviewSnapshotProse? SnapshotProse()
    {
        // The reader is tied to the project root it was made for; any change of root, including to
        // or from null, builds a fresh one.
        if (_snapshotProse is not null
            && string.Equals(_snapshotProseRoot, ProjectRoot, StringComparison.Ordinal))
            return _snapshotProse;

        _snapshotProseRoot = ProjectRoot;
        _snapshotProse = ReviewSnapshotProse.ForProject(ProjectRoot);
        return _snapshotProse;
    }

    private string? FindLiveSceneText(Guid sceneId)
        => _project.LibraryManager.FindSceneData(new SceneId(sceneId))?.Draft.Text;

    private (IReadOnlyList<BetaQuestionCardVm> Entire,
             IReadOnlyDictionary<Guid, IReadOnlyList<BetaQuestionCardVm>> ByPlace,
             int RawComparisonCount)
        BuildQuestionCards(IReadOnlySet<Guid> feedbackGroupIds)
    {
        // The two reads differ only in the trailing flag; this one is what the cards are built
        // from.
        var answers = ScopedQuestionAnswers(feedbackGroupIds, _selectedStoryRouteId);
        // Counted before the disposition filter: a question whose only answers the filter hides must still
        // tell the author readers gave an answer.
        int rawCount = ScopedQuestionAnswers(feedbackGroupIds, _selectedStoryRouteId, true).Count;
        // With no visible answers the result is empty, but the raw count still goes back so the
        // section can say answers exist behind the filter.
        if (answers.Count == 0)
            return ([], new Dictionary<Guid, IReadOnlyList<BetaQuestionCardVm>>(), rawCount);

        // An empty target id marks a whole-story answer; these group by question alone under one
        // shared scope label.
        var entire = answers
            .Where(answer => answer.TargetId == Guid.Empty)
            .GroupBy(answer => answer.QuestionId)
            .Select(group => BuildQuestionCard(group.Key, group.ToList(), "Whole story"))
            .OfType<BetaQuestionCardVm>().ToList();

        // Answers tied to a place group first by place, then by question, and a place whose cards
        // all came back empty is dropped from the map.
        var byPlace = answers
            .Where(answer => answer.TargetId != Guid.Empty)
            .GroupBy(answer => answer.TargetId)
            .Select(place => (Target: place.Key,
                Cards: place.GroupBy(answer => answer.QuestionId)
                    .Select(card => BuildQuestionCard(card.Key, card.ToList(),
                        TargetScopeText(place.Key, card.First())))
                    .OfType<BetaQuestionCardVm>().ToList()))
            .Where(place => place.Cards.Count > 0)
            .ToDictionary(place => place.Target, place => (IReadOnlyList<BetaQuestionCardVm>)place.Cards);

        return (entire, byPlace, rawCount);
    }

    /// <summary>The one name an answer's own target renders as, read off the target catalog. Falls back to
    /// <see cref="LevelScopeText"/> for a place the catalog can no longer resolve.</summary>
    private string TargetScopeText(Guid targetId, BetaFeedbackQuestionAnswer answer)
    {
        // A target is looked for as a scene first and then as a folder; the first match wins.
        BetaFeedbackTargetDescriptor? resolved = _targetCatalog.Find(_project.ActiveWorkspaceId, targetId,
                BetaFeedbackTargetKind.Scene)
            ?? _targetCatalog.Find(_project.ActiveWorkspaceId, targetId, BetaFeedbackTargetKind.Folder);
        return resolved is not null ? BetaTargetLabel.Full(resolved) : LevelScopeText(answer);
    }

    private string LevelScopeText(BetaFeedbackQuestionAnswer answer)
    {
        // A blank level key, or one not among the level choices, gives an empty label rather than
        // an error.
        if (string.IsNullOrWhiteSpace(answer.FeedbackLevelKey)) return string.Empty;
        return FeedbackLevelChoices.FirstOrDefault(candidate
            => string.Equals(candidate.Key, answer.FeedbackLevelKey, StringComparison.OrdinalIgnoreCase))?.Label
            ?? string.Empty;
    }

    private BetaQuestionCardVm? BuildQuestionCard(Guid questionId,
        IReadOnlyList<BetaFeedbackQuestionAnswer> answers, string scopeText)
    {
        // Rows sort by reader name ignoring case in the current culture before the disposition
        // filter, so hiding rows never reorders the rest.
        var rows = answers
            .OrderBy(answer => answer.ReaderName, StringComparer.CurrentCultureIgnoreCase)
            .Select(answer =>
            {
                var key = BetaFeedbackDispositionKey.ForQuestionAnswer(answer);
                return new BetaQuestionAnswerVm(answer.ReaderName,
                    string.IsNullOrWhiteSpace(answer.ReaderName)
                        ? ThemeBrushFallbacks.Unresolved
                        : new SolidColorBrush(BetaReaderPalette.ColorFor(answer.ReaderName)),
                    answer.Text, _project.BetaFeedback.DispositionFor(key),
                    BuildSetDispositionCommand(key), _project.BetaFeedback.NoteFor(key),
                    BuildSetDispositionNoteCommand(key));
            })
            .Where(row => MatchesDispositionFilter(row.Disposition))
            .ToList();
        // A card whose every row the filter hid returns null and is dropped by the callers; the
        // prompt is read off the first unfiltered answer, so answers must be non-empty here.
        return rows.Count == 0 ? null : new BetaQuestionCardVm(questionId, answers[0].Prompt, scopeText, rows);
    }

    private void ApplyShowAuthorCurve(bool isShown)
    {
        // Unchanged state skips the summary rebuild.
        if (_showAuthorMetricCurve == isShown) return;
        _showAuthorMetricCurve = isShown;
        RebuildSummary();
    }

    /// <summary>Builds the author overlay for one metric.</summary>
    private AuthorOverlayBuild BuildAuthorOverlay(
        IReadOnlyList<FeedbackBucket> chartBuckets,
        Guid metricKeyId,
        IReadOnlyList<double?> readerAverages)
    {
        MetricKey? metricKey = _project.LibraryManager.MetricRegistry.Keys.Items
            .FirstOrDefault(key => key.Id.Value == metricKeyId);
        if (metricKey is null) return AuthorOverlayBuild.Absent;

        // Each bucket's author value is the mean of that metric over the bucket's scenes that have
        // it; a bucket with none of them gives null, a gap in the curve. For example, scores of 3
        // and 6 with one scene unscored give 4.5.
        var authorValues = chartBuckets.Select(bucket => AuthorAverage(bucket, metricKey.Id)).ToList();
        CurveDivergence divergence = CurveDivergenceCalculator.Compute(authorValues, readerAverages,
            new CurveScale(metricKey.Min, metricKey.Max), CurveDivergenceOptions.Default);
        // Fewer than two positions where both curves have a value gives no gap worth drawing, so
        // the overlay and its toggle are both left out rather than showing a single point or an
        // empty comparison.
        if (divergence.ComparablePositionCount < AuthorCurveMinimumSharedPlaces) return AuthorOverlayBuild.Absent;

        if (!_showAuthorMetricCurve)
        {
            // With the curve hidden, the toggle still shows together with the scale note, but no
            // series, legend or widest gap is built.
            var toggle = new BetaMetricAuthorOverlayVm(
                IsOffered: true,
                IsShown: false,
                ScaleNote: ScaleNote(metricKey),
                OutOfRangeNote: string.Empty,
                Legend: [],
                AgreementNote: string.Empty);
            return new AuthorOverlayBuild(toggle, null, null, []);
        }

        var authorSeries = authorValues.Select((value, index) => new LineDatumSpec(
            value,
            value is null ? null : $"You scored {FormatScore(value.Value)} · {chartBuckets[index].DisplayLabel}")).ToList();

        var legend = new List<BetaMetricCurveLegendVm>
        {
            new("Readers", AnalyticsPalette.SeriesSecondary(), IsDashed: false),
            new("Your own scores", AnalyticsPalette.SeriesPrimary(), IsDashed: true),
        };

        var overlay = new BetaMetricAuthorOverlayVm(
            IsOffered: true,
            IsShown: true,
            ScaleNote: ScaleNote(metricKey),
            OutOfRangeNote: OutOfRangeNote(metricKey, authorValues),
            Legend: legend,
            AgreementNote: AgreementNote(divergence));
        return new AuthorOverlayBuild(overlay, authorSeries, BuildWidestGap(divergence, chartBuckets), legend);
    }

    private static BetaMetricWidestGapVm? BuildWidestGap(CurveDivergence divergence,
        IReadOnlyList<FeedbackBucket> chartBuckets)
    {
        CurveDivergenceGap? gap = divergence.WidestGap;
        if (gap is null) return null;
        // The unsigned cast folds a negative index into the same bounds check, so a gap index that
        // falls outside the chart's buckets yields no widest-gap line instead of throwing on the
        // label lookup.
        if ((uint)gap.PositionIndex >= (uint)chartBuckets.Count) return null;

        string band = BetaMetricDivergenceBandDisplay.Label(gap.Band);
        string direction = gap.PerceivedHigher ? "above" : "below";
        string innerText = $"{band} · '{chartBuckets[gap.PositionIndex].Target.Title}' · " +
                           $"you {FormatScore(gap.IntendedValue)}, readers {FormatScore(gap.PerceivedValue)} — {gap.AbsoluteGapShare * 100:0}% of the scale {direction} your own.";
        return new BetaMetricWidestGapVm(gap.PositionIndex, gap.Band, innerText);
    }

    private static double? AuthorAverage(FeedbackBucket bucket, MetricKeyId metricKeyId)
    {
        var values = bucket.Scenes.Select(scene => scene.GetMetricValue(metricKeyId))
            .Where(value => value is not null).Select(value => value!.Value).ToList();
        // A bucket with no scored scenes averages to null instead of zero, so it is not drawn as a
        // real score of zero.
        return values.Count > 0 ? values.Average() : null;
    }

    /// <summary>Why an authored band and a reader band over one scale are comparable -- stated where the
    /// author can see it, never implied.</summary>
    private static string ScaleNote(MetricKey metricKey)
        => $"Both curves use {metricKey.Name}'s own {FormatScore(metricKey.Min)} to {FormatScore(metricKey.Max)} " +
           "scale, so neither one is rescaled to sit beside the other. A gap is stated as a share of that scale.";

    private static string OutOfRangeNote(MetricKey metricKey, IReadOnlyList<double?> authorValues)
    {
        // Scores are compared against the metric's current bounds and not clamped, so a score set
        // before the range changed is drawn where it was scored.
        bool hasRetainedOutOfRange = authorValues.Any(value
            => value is { } retained && (retained < metricKey.Min || retained > metricKey.Max));
        if (!hasRetainedOutOfRange) return string.Empty;
        return $"Some of your own scores sit outside {metricKey.Name}'s current {FormatScore(metricKey.Min)} to {FormatScore(metricKey.Max)} range, from before it was last " +
               "changed, and are drawn where they were scored.";
    }

    /// <summary>The divergence summary shown for one metric, built from the mean gaps between the two
    /// readings.</summary>
    private static string AgreementNote(CurveDivergence divergence)
    {
        if (divergence.MeanAbsoluteGapShare is not { } absolute
            || divergence.MeanSignedGapShare is not { } signed) return string.Empty;

        // A mean signed gap under a tenth of the scale, either way, counts as no lean; for example
        // 0.07 reads as neither side above, while -0.15 reads as 15% lower.
        string leaning = Math.Abs(signed) < 0.1
            ? "neither reading sits consistently above the other"
            : signed > 0
                ? $"readers scored it {signed * 100:0}% of the scale higher overall"
                : $"readers scored it {-signed * 100:0}% of the scale lower overall";

        // One shared place is singular; larger counts take digit grouping.
        string places = divergence.ComparablePositionCount == 1
            ? "1 shared place"
            : $"{divergence.ComparablePositionCount:N0} shared places";
        return $"Across {places}, the two readings sat {absolute * 100:0}% of the scale apart on average, and {leaning}.";
    }

    /// <summary>A metric score written with at most one decimal place.</summary>
    private static string FormatScore(double score)
        => score.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Each Compare picker's own choice-eligibility.</summary>
    public System.Func<IPickerEntity, bool> CompareGroupAvailability { get; private set; }

    public System.Func<IPickerEntity, bool> CompareTimelineAvailability { get; private set; }

    /// <summary>True once there is more than one timeline choice to pick from.</summary>
    public bool HasCompareTimelinePicker => CompareTimelineChoices.Count > 1;

    /// <summary>True once there is more than one timeline slice choice to pick from.</summary>
    public bool HasCompareTimelineSlice => CompareTimelineSliceChoices.Count > 1;

    public bool IsCompareTimelineSliceDefaulted { get; private set; }

    /// <summary>The Compare section's own current result, or <c>null</c> when there is no comparison to show.</summary>
    public BetaCompareVm? Compare { get; private set; }

    public bool HasCompare => Compare is not null;

    /// <summary>Remembers which storylines and timelines the author has unchecked in Compare, then rebuilds
    /// the summary.</summary>
    private void OnCompareChoiceChanged()
    {
        // A choice change raised while the choices are being reconciled is ignored, so the
        // remembered set is not rebuilt from a half-updated list.
        if (_isReconcilingCompareChoices) return;
        // The sets are rebuilt from scratch out of the unchecked choices, so a choice checked
        // again leaves the set.
        _uncomparedGroupIds.Clear();
        foreach (var choice in CompareGroupChoices.Where(choice => !choice.IsChecked))
            _uncomparedGroupIds.Add(choice.GroupId);
        _uncomparedTimelineIds.Clear();
        foreach (var choice in CompareTimelineChoices.Where(choice => !choice.IsChecked))
            _uncomparedTimelineIds.Add(choice.StoryRouteId);
        RebuildSummary();
    }
}
