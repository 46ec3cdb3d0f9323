/*
 * Manages the review marks on a scene's manuscript, a read-only prose editor for the selected
 * review unit, an undoable history for mark edits, and the summary text for the results-page
 * filters. Each annotation is built with two change handlers, so edits to its comment or reaction
 * refresh ReviewMarkWashes. Comment and reaction changes go through ExecuteReviewEdit, which first
 * makes sure a session CommandManager exists and then runs a BetaReviewMarkEditCommand. The picker
 * summaries and ResultsScopeDiagnostic read ResultsGroupChoices and ResultsReaderChoices, and
 * RebuildReaderPicker replaces the reader choices and announces every property that depends on
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Core.CommandCore;
using Elvoro.AvaloniaUI.Text;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AppDomain.Text;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// Every annotation gets the shared RemoveReviewAnnotationCommand and both change handlers, one
    /// for answers and one for mark washes.
    /// </summary>
    private BetaReviewAnnotationVm BuildReviewAnnotation(Guid annotationId, Guid sceneId, int start, int length, string excerpt, string comment, BetaFeedbackReaction reaction = BetaFeedbackReaction.None)
    {
        var annotation = new BetaReviewAnnotationVm(annotationId, sceneId, start, length, excerpt, RemoveReviewAnnotationCommand) { Comment = comment, Reaction = reaction };
        annotation.PropertyChanged += OnReviewAnswerChanged;
        annotation.PropertyChanged += OnReviewMarkChanged;
        return annotation;
    }

    private void OnReviewMarkChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not BetaReviewAnnotationVm)
        {
            return;
        }
        // Only Comment and Reaction changes alter the washes. Other property changes on the
        // annotation raise nothing here.
        if (e.PropertyName is nameof(BetaReviewAnnotationVm.Comment) or nameof(BetaReviewAnnotationVm.Reaction))
        {
            OnPropertyChanged(nameof(ReviewMarkWashes));
        }
    }

    /// <summary>
    /// Refills the list with the selected unit's annotations, ordered by Start. With no unit or no
    /// SceneId the list stays empty, but both notifications are still raised so bound views clear.
    /// </summary>
    private void RebuildSelectedUnitAnnotations()
    {
        SelectedUnitAnnotations.Clear();
        if (SelectedReviewUnit?.SceneId is { } sceneId)
        {
            foreach (var annotation in _reviewAnnotations.Values.Where(annotation => annotation.SceneId == sceneId).OrderBy(annotation => annotation.Start))
            {
                SelectedUnitAnnotations.Add(annotation);
            }
        }

        OnPropertyChanged(nameof(HasSelectedUnitAnnotations));
        OnPropertyChanged(nameof(ReviewMarkWashes));
    }

    private void NotifyReviewNavigationCanExecute()
    {
        PreviousReviewUnitCommand.NotifyCanExecuteChanged();
        NextReviewUnitCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The kind is mapped by enum member name. Enum.Parse throws if FormatKind has no member with
    /// the same name as run.Kind.
    /// </summary>
    private static Elvoro.VisualCore.Text.FormatRun ToFormatRun(Elvoro.Viewer.Contracts.Library.ViewerFormatRun run)
        => new(Enum.Parse<Elvoro.VisualCore.Text.FormatKind>(run.Kind.ToString()), run.Start, run.Length, run.IndentLevel) { ColorHex = run.ColorHex };

    /// <summary>
    /// Strips the characters the current platform forbids in file names, then trims. For example,
    /// on Windows "Act 1: Draft?" becomes "Act 1 Draft". A result that is empty or whitespace falls
    /// back to "elvoro-review".
    /// </summary>
    private static string SafeFileStem(string value)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(value.Where(character => !invalid.Contains(character)).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "elvoro-review" : safe;
    }

    private ProseEditorViewModel? _reviewManuscript;

    /// <summary>
    /// The unit's manuscript in a genuine prose editor. It is read-only by
    /// CAPABILITY: it rejects text changes and accepts no commands.
    /// </summary>
    public ProseEditorViewModel? ReviewManuscript => _reviewManuscript;

    /// <summary>
    /// Builds a new editor on each call. With no selected unit it clears the editor and still
    /// raises the change so the view drops it.
    /// </summary>
    private void RebuildReviewManuscript()
    {
        var unit = SelectedReviewUnit;
        if (unit is null)
        {
            _reviewManuscript = null;
            OnPropertyChanged(nameof(ReviewManuscript));
            return;
        }
        // Each span gets a birth sequence of 1, 2, 3 and so on, in the order FormatSpanConverter
        // returns them.
        var formats = Elvoro.Core.Structures.Tracks.TrackFactory.NewIdentityStack<FormatSpan>();
        int sequence = 1;
        formats.AddRange(FormatSpanConverter.ToSpans(unit.Runs).Select(span => span.WithBirthSequence(sequence++)).ToList());
        // The text is captured once, so the editor shows the manuscript as it was when this method
        // ran.
        string manuscript = unit.Manuscript;
        // The setter throws, so any attempt to change the text fails instead of altering the unit.
        var carrier = new PlainAnnotatedText(
            () => manuscript,
            _ => throw new InvalidOperationException("The review manuscript is read-only."),
            formats);
        _reviewManuscript = new ProseEditorViewModel(
            carrier,
            _ => throw new InvalidOperationException("The review manuscript accepts no commands."),
            _settings,
            TextEditorCapabilities.ReadOnlyManuscript,
            _statusNotifications);
        OnPropertyChanged(nameof(ReviewManuscript));
    }

    // Review-session edits record into ONE history. The first edit creates it;
    // closing it drops the history together with its mutation events.
    private void OpenReviewSessionHistory()
    {
        // Opening only clears the old history. A new one is created by the first edit through
        // EnsureReviewSessionHistory.
        CloseReviewSessionHistory();
    }

    /// <summary>
    /// Returns the current history if there is one. Otherwise it creates fresh mutation events and
    /// a CommandManager bound to them, then notifies history listeners.
    /// </summary>
    private CommandManager EnsureReviewSessionHistory()
    {
        if (_reviewSessionHistory is { } existing)
        {
            return existing;
        }
        _reviewSessionMutations = new MutationEvents();
        _reviewSessionHistory = new CommandManager(_reviewSessionMutations, new Elvoro.AppDomain.Project.ProjectQuarantine());
        NotifyHistoryChanged();
        return _reviewSessionHistory;
    }

    private void CloseReviewSessionHistory()
    {
        // The history reference is cleared before its mutation events are disposed. Listeners are
        // notified even when no history existed.
        _reviewSessionHistory = null;
        _reviewSessionMutations?.Dispose();
        _reviewSessionMutations = null;
        NotifyHistoryChanged();
    }

    private void ExecuteReviewEdit(Action apply, Action revert)
    {
        // Makes sure a session history exists before the command runs.
        EnsureReviewSessionHistory();
        ExecuteHistoryCommand(new BetaReviewMarkEditCommand(apply, revert));
    }

    public void SetReviewMarkComment(BetaReviewAnnotationVm annotation, string comment)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        ArgumentNullException.ThrowIfNull(comment);
        // The old value is captured so that revert restores it. An ordinal-equal value returns
        // early and adds no history entry.
        string previous = annotation.Comment;
        if (string.Equals(previous, comment, StringComparison.Ordinal))
        {
            return;
        }
        ExecuteReviewEdit(() => annotation.Comment = comment, () => annotation.Comment = previous);
    }

    public void SetReviewMarkReaction(BetaReviewAnnotationVm annotation, BetaFeedbackReaction reaction)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        BetaFeedbackReaction previous = annotation.Reaction;
        // Setting the same reaction records nothing.
        if (previous == reaction)
        {
            return;
        }
        ExecuteReviewEdit(() => annotation.Reaction = reaction, () => annotation.Reaction = previous);
    }

    /// <summary>
    /// The level selector for the results pages. Hidden when it offers no choice.
    /// </summary>
    public BetaLevelSelectorVm? ResultsLevels { get; private set; }
    /// <summary>
    /// False when there is no selector as well as when it offers no choice.
    /// </summary>
    public bool HasResultsLevels => ResultsLevels?.HasChoice == true;

    /// <summary>
    /// Whether the level filter applies on the current page; it does not on the
    /// Comments page.
    /// </summary>
    public bool IsResultsLevelFilterEnabled => ActivePage is not BetaCommentsPageVm;

    public bool HasResultsGroupChoice => ResultsGroupChoices.Any(choice => choice.IsEnabled);

    public string ResultsGroupPickerSummary
    {
        get
        {
            // Disabled choices are ignored. With 3 enabled and 2 checked the result is "2 groups",
            // and with 1 checked it is that choice's label. When every enabled choice is checked,
            // including the case of none enabled (0 == 0), the result is "All groups".
            List<BetaResultsGroupChoice> enabled = ResultsGroupChoices.Where(choice => choice.IsEnabled).ToList();
            List<BetaResultsGroupChoice> checkedChoices = enabled.Where(choice => choice.IsChecked).ToList();
            if (checkedChoices.Count == enabled.Count)
            {
                return "All groups";
            }
            if (checkedChoices.Count == 0)
            {
                return "No groups";
            }
            return checkedChoices.Count == 1 ? checkedChoices[0].Label : $"{checkedChoices.Count:N0} groups";
        }
    }

    public string ResultsGroupPickerTooltip =>
        "Choose which feedback groups this page reads. Overview and Comments combine them; Retention and Metrics draw one curve per selected group.";

    /// <summary>
    /// The reader picker is offered only when there are two or more readers.
    /// </summary>
    public bool HasReaderChoice => ResultsReaderChoices.Count > 1;

    public string ReaderPickerSummary
    {
        get
        {
            // For example, 3 checked out of 5 readers gives "3 of 5 readers", and all 5 checked
            // gives "5 readers".
            int visible = ResultsReaderChoices.Count(reader => reader.IsChecked);
            return visible == ResultsReaderChoices.Count
                ? $"{ResultsReaderChoices.Count:N0} readers"
                : $"{visible:N0} of {ResultsReaderChoices.Count:N0} readers";
        }
    }

    public string ReaderPickerTooltip =>
        "Choose whose feedback this page reads. It narrows every mode, the marks washed over the prose, and the report you create from here.";

    /// <summary>
    /// An empty reader list counts as not all hidden.
    /// </summary>
    public bool AreAllReadersHidden => ResultsReaderChoices.Count > 0 && ResultsReaderChoices.All(reader => !reader.IsChecked);

    /// <summary>
    /// The narrowing that is actually in effect, so each page can say what every figure
    /// it is showing is made of.
    /// </summary>
    public string ResultsScopeDiagnostic
    {
        get
        {
            var parts = new List<string>();
            List<BetaResultsGroupChoice> groups = ResultsGroupChoices.Where(choice => choice.IsEnabled).ToList();
            List<BetaResultsGroupChoice> groupsChosen = groups.Where(choice => choice.IsChecked).ToList();
            // Groups count as a narrowing only when more than one is enabled and not all of them
            // are chosen.
            if (groups.Count > 1 && groupsChosen.Count != groups.Count)
            {
                parts.Add(ResultsGroupPickerSummary);
            }
            BetaFeedbackTimelineChoice? timeline = SelectedTimelineFilter;
            if (timeline is not null && !timeline.IsAll)
            {
                parts.Add(timeline.Label);
            }
            // The level is added only on pages where the level filter applies, when the selector
            // offers a choice and the selected level has a non-empty label.
            if (IsResultsLevelFilterEnabled && ResultsLevels is { HasChoice: true, Selected: { Label.Length: > 0 } level })
            {
                parts.Add(level.Label);
            }
            // Any unchecked reader adds the reader summary.
            if (ResultsReaderChoices.Count(reader => !reader.IsChecked) > 0)
            {
                parts.Add(ReaderPickerSummary);
            }
            return DiagnosticLine(ScopeDiagnosticLead, parts);
        }
    }

    /// <summary>
    /// With no parts the result is NothingYetText. Otherwise the lead and the parts are joined, for
    /// example lead + ": 2 groups · 3 of 5 readers".
    /// </summary>
    private static string DiagnosticLine(string lead, IReadOnlyList<string> narrowingParts)
        => narrowingParts.Count == 0 ? NothingYetText : lead + ": " + string.Join(" · ", narrowingParts);

    /// <summary>
    /// Lists the Comments page's own disposition and flag filters. When neither narrows anything,
    /// it falls back to the general scope diagnostic.
    /// </summary>
    private string BuildCommentsFilterDiagnostic()
    {
        var parts = new List<string>();
        if (_commentsDispositionFilter != BetaDispositionFilter.All)
        {
            parts.Add(BetaCommentsPageVm.DispositionFilterChoices.First(choice => choice.Filter == _commentsDispositionFilter).Label);
        }
        if (!_commentsFlagFilter.IsAll)
        {
            parts.Add(_commentsFlagFilter.Label);
        }
        return parts.Count == 0 ? ResultsScopeDiagnostic : DiagnosticLine(CommentsDiagnosticLead, parts);
    }

    /// <summary>
    /// Readers are the union of non-blank names on receipts and the scoped readers, de-duplicated
    /// case-insensitively, so the first spelling seen (from the receipts) wins, then sorted by
    /// current culture ignoring case.
    /// </summary>
    private void RebuildReaderPicker(IReadOnlyList<string> scopedReaders, IReadOnlyList<FeedbackBucket> buckets)
    {
        IReadOnlyDictionary<string, BetaReaderCoverageVm> coverageByReader = BuildReaderCoverage(
            scopedReaders, buckets, _resultsSelectedGroupIds, _selectedStoryRouteId);
        var scopedSet = new HashSet<string>(scopedReaders, StringComparer.OrdinalIgnoreCase);
        List<string> readers = _project.BetaFeedback.Receipts
            .SelectMany(receipt => receipt.ReaderNames)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Concat(scopedReaders)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Each choice carries its coverage (null when the reader has none) and starts checked
        // unless hidden. The scoped flag marks whether the reader is in the current scope.
        ResultsReaderChoices = readers
            .Select(reader => new BetaResultsReaderChoice(reader,
                                                          coverageByReader.GetValueOrDefault(reader),
                                                          !_hiddenReaders.Contains(reader),
                                                          scopedSet.Contains(reader),
                                                          SetReaderSelected))
            .ToList();
        // The list is replaced rather than edited, so every property derived from it is raised
        // again.
        OnPropertyChanged(nameof(ResultsReaderChoices));
        OnPropertyChanged(nameof(HasReaderChoice));
        OnPropertyChanged(nameof(ReaderPickerSummary));
        OnPropertyChanged(nameof(AreAllReadersHidden));
        OnPropertyChanged(nameof(ResultsScopeDiagnostic));
    }

    private void ApplyResultsLevel(string levelKey)
    {
        // Keys are compared ignoring case, so a change of casing alone does not rebuild the
        // summary.
        if (string.Equals(_resultsLevelKey, levelKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _resultsLevelKey = levelKey;
        RebuildSummary();
    }
}
