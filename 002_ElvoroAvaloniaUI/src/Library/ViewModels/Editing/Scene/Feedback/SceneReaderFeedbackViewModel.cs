using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.Core.Analytics.Consensus;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;

/// <summary>
/// The scene editor's feedback-for-this-scene panel: deterministic metric averages,
/// authored comments, and feedback pinned to the prose it was written against —
/// placed when that prose is unchanged, re-anchored (not hidden) when it has moved.
/// Reader-first: attribution and resolution are the row, the reader vocabulary the
/// checklist; placement carries no colour and no alarm.
/// </summary>
public sealed partial class SceneReaderFeedbackViewModel : ObservableObject
{
    /// <summary>An approximately-placed row says so, calmly.</summary>
    private const string ApproximateCaveat = "Text changed since this review";

    /// <summary>An orphaned row says so — and never pretends to a place.</summary>
    private const string OrphanedCaveat = "This passage is no longer in the scene";

    /// <summary>What a listed scene is owed when this installation lacks an artifact's snapshot.</summary>
    private const string MissingSnapshotNotice = "Snapshot missing for this round.";

    /// <summary>A reaction with no comment reads explicitly, never as an empty row.</summary>
    private const string MarkedOnlyText = "Marked this passage";

    /// <summary>
    /// Pauses while a heal's revert / undo / redo rebuilds the prose string run by run;
    /// the last write settles the open.
    /// </summary>
    private static readonly TimeSpan ProseSettleDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Feedback being created, corrected, deleted, restored or reordered triggers a rebuild.
    /// </summary>
    private static readonly MutationInterest FeedbackInterest = new(
        EntityKinds.BetaFeedback,
        ChangeAspects.Lifecycle | ChangeAspects.Metadata | ChangeAspects.Content
        | ChangeAspects.Ordering);

    private readonly ISceneFeedbackSource _source;
    private readonly IMutationEvents _mutationEvents;
    private readonly Guid _sceneId;
    private readonly Func<string> _readCurrentProse;
    private readonly INotifyPropertyChanged _prose;
    private readonly DispatcherDebouncer _proseSettled;
    private readonly SubscriptionBag _subscriptions = new();
    private bool _isLive;

    private IReadOnlyList<SceneReaderMarkSpan> _inlineMarks = [];
    private readonly Dictionary<BetaFeedbackDispositionKey, ICommand> _dispositionCommands = new();
    private readonly Dictionary<Guid, ICommand> _revealCommands = new();

    public ObservableCollection<SceneFeedbackMetricRow> Metrics { get; } = [];
    public ObservableCollection<SceneFeedbackCommentRow> Comments { get; } = [];
    public ObservableCollection<SceneFeedbackMarkRow> PlacedMarks { get; } = [];
    public ObservableCollection<SceneFeedbackMarkRow> UnplacedMarks { get; } = [];

    [ObservableProperty] private string _headline = string.Empty;
    [ObservableProperty] private bool _hasFeedback;
    [ObservableProperty] private bool _storyHasFeedback;
    [ObservableProperty] private bool _hasMissingSnapshot;

    public bool HasUnplacedMarks => UnplacedMarks.Count > 0;
    public string MissingSnapshotText => MissingSnapshotNotice;

    /// <summary>The placed marks over this scene's prose, for the editor's
    /// annotation service to tint the passages they sit on.</summary>
    public IReadOnlyList<SceneReaderMarkSpan> InlineMarks => _inlineMarks;

    /// <summary>Raised with a placed mark's annotation id when its reveal command runs.</summary>
    public event Action<Guid>? RevealMarkRequested;

    /// <summary>Fires once per rebuild with the spans to tint — including a rebuild
    /// to an empty set when the last mark goes away, so nothing holds a stale tint.</summary>
    public event Action? InlineMarksChanged;

    public SceneReaderFeedbackViewModel(
        ISceneFeedbackSource source,
        IMutationEvents mutationEvents,
        Guid sceneId,
        INotifyPropertyChanged prose,
        Func<string> readCurrentProse)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        ArgumentNullException.ThrowIfNull(prose);
        ArgumentNullException.ThrowIfNull(readCurrentProse);
        _prose = prose;
        _readCurrentProse = readCurrentProse;
        _sceneId = sceneId;
        _proseSettled = new DispatcherDebouncer(ProseSettleDelay, Rebuild);
    }

    /// <summary>
    /// Subscribes and builds once — only for the document that is actually showing.
    /// The panel is built per open document, so an unobserved document must cost
    /// nothing: no subscription and no rebuild. `DigestFor` and `SnapshotProse` are
    /// full reads, and an open document that never renders the panel must not trigger
    /// them on story-wide mutations.
    /// </summary>
    public void Activate()
    {
        // Repeat calls are ignored, so a second Activate cannot double-subscribe or rebuild twice.
        if (_isLive)
        {
            return;
        }

        _isLive = true;

        // Added behind an Action so registration order equals removal order — an
        // Add/Remove event pair reverses the bag's LIFO teardown, and removing a lambda
        // no one added is then a silent no-op.
        _subscriptions.Track(_mutationEvents.Subscribe(FeedbackInterest, _ => Rebuild()));
        _subscriptions.Add(
            () => _prose.PropertyChanged += OnProseChanged,
            () => _prose.PropertyChanged -= OnProseChanged);
        Rebuild();
    }

    /// <summary>
    /// Stops the prose debounce, drops every subscription and empties the panel.
    /// Feedback is story-wide state, so a reactivated panel rebuilds when it comes back.
    /// </summary>
    public void Deactivate()
    {
        if (!_isLive)
        {
            return;
        }

        _isLive = false;
        // Stopping the debounce first means a pending prose pause cannot fire later; Rebuild would
        // return early anyway because _isLive is already false.
        _proseSettled.Stop();
        _subscriptions.UnsubscribeAll();
        // Applying an empty digest clears every collection and raises InlineMarksChanged with no
        // spans, so a deactivated panel leaves no tint behind.
        Apply(SceneFeedbackDigest.Empty, Array.Empty<(SceneFeedbackMarkRow Row, SceneReaderMarkSpan Span)>(),
            Array.Empty<SceneFeedbackMarkRow>(), hasMissingSnapshot: false);
    }

    // The host's prose is also re-bound wholesale when metadata and body are projected
    // from different instants (a heal's reflection, an error state's empty body); that
    // rebinds the subscription and the change lands here like any other.
    private void OnProseChanged(object? sender, PropertyChangedEventArgs change)
    {
        // Only DisplayText changes restart the settle timer; the rebuild then runs once, 400 ms
        // after the last change in a burst.
        if (change.PropertyName == nameof(ProseEditorViewModel.DisplayText))
        {
            _proseSettled.Poke();
        }
    }

    private void Rebuild()
    {
        if (!_isLive)
        {
            return;
        }

        // Checked on every rebuild, because feedback for other scenes can change without this
        // scene's digest changing.
        StoryHasFeedback = _source.HasFeedbackForStory();
        SceneFeedbackDigest digest = _source.DigestFor(_sceneId);
        string currentProse = _readCurrentProse();

        // One alignment per distinct snapshot — marks over no text, and snapshots of
        // artifacts this install lacks, are counted and never aligned.
        var maps = new Dictionary<Guid, ProseDriftMap?>();
        var placed = new List<(SceneFeedbackMark Mark, ProseAnchor Anchor, SceneReaderMarkSpan Span)>();
        var unplaced = new List<SceneFeedbackMarkRow>();
        bool hasMissingSnapshot = false;

        foreach (SceneFeedbackMark mark in digest.Marks)
        {
            if (!maps.TryGetValue(mark.ArtifactId, out ProseDriftMap? map))
            {
                string? snapshot = _source.SnapshotProse(mark.ArtifactId, _sceneId);
                // A null snapshot stores a null map, so later marks from the same artifact skip
                // the lookup and go straight to the missing-snapshot count instead of re-reading.
                map = snapshot is null ? null : ProseDriftMap.Build(snapshot, currentProse);
                maps[mark.ArtifactId] = map;
            }

            // Marks whose artifact snapshot is absent appear in neither list; only the panel-wide
            // notice flag records that they exist.
            if (map is null)
            {
                hasMissingSnapshot = true;
                continue;
            }

            ProseAnchor anchor = map.Anchor(mark.SnapshotStart, mark.SnapshotLength, mark.Excerpt);
            if (!anchor.IsPlaced)
            {
                // Unplaced marks never join the consensus calculation, so they are always Alone
                // and never show an agreement count or a reveal command.
                unplaced.Add(BuildMarkRow(mark, anchor, OrphanedCaveat, MarkAgreement.Alone));
                continue;
            }

            bool approximate = anchor.Tier == ProseAnchorTier.Approximate;
            placed.Add((mark, anchor, new SceneReaderMarkSpan(mark.AnnotationId, anchor.Start, anchor.Length, approximate, mark.IsReactionOnly)));
        }

        // Reading order: earliest in the prose first, short before long, stable id last.
        placed.Sort(CompareInReadingOrder);

        IReadOnlyDictionary<Guid, MarkAgreement> agreement = BuildAgreement(placed, digest.ReaderCount);

        Apply(
            digest,
            placed.Select(entry => (
                    BuildMarkRow(
                        entry.Mark,
                        entry.Anchor,
                        entry.Anchor.Tier == ProseAnchorTier.Approximate ? ApproximateCaveat : string.Empty,
                        agreement.GetValueOrDefault(entry.Mark.AnnotationId, MarkAgreement.Alone)),
                    entry.Span))
                .ToList(),
            unplaced,
            hasMissingSnapshot);
    }

    private static int CompareInReadingOrder(
        (SceneFeedbackMark Mark, ProseAnchor Anchor, SceneReaderMarkSpan Span) first,
        (SceneFeedbackMark Mark, ProseAnchor Anchor, SceneReaderMarkSpan Span) second)
    {
        int byStart = first.Span.Start.CompareTo(second.Span.Start);
        if (byStart != 0)
        {
            return byStart;
        }

        // Equal starts order by end offset, so a mark at 10 of length 3 (end 13) sorts before one
        // at 10 of length 8 (end 18).
        int byEnd = (first.Span.Start + first.Span.Length).CompareTo(second.Span.Start + second.Span.Length);
        return byEnd != 0 ? byEnd : first.Mark.AnnotationId.CompareTo(second.Mark.AnnotationId);
    }

    /// <summary>
    /// Per-mark agreement from the shared consensus calculator: the first mark of each
    /// group in reading order is the group's head and carries the count.
    /// </summary>
    private static IReadOnlyDictionary<Guid, MarkAgreement> BuildAgreement(
        IReadOnlyList<(SceneFeedbackMark Mark, ProseAnchor Anchor, SceneReaderMarkSpan Span)> anchored,
        int readerCount)
    {
        var result = new Dictionary<Guid, MarkAgreement>();
        // A single placed mark cannot be shared with another, so the calculator is skipped and
        // every mark falls back to Alone.
        if (anchored.Count < 2)
        {
            return result;
        }

        IReadOnlyList<PassageHotspot> groups = PassageConsensusCalculator.Compute(
            anchored.Select(entry => new PassageMark(
                    entry.Mark.AnnotationId,
                    entry.Mark.ReaderName,
                    entry.Span.Start,
                    entry.Span.Length,
                    entry.Mark.Reaction.IsStamped() ? (int)entry.Mark.Reaction : null,
                    entry.Mark.HasComment,
                    entry.Span.IsApproximate))
                .ToList(),
            readerCount,
            ConsensusOptions.Default);

        if (groups.Count == 0)
        {
            return result;
        }

        var groupOfMark = new Dictionary<Guid, int>();
        for (int i = 0; i < groups.Count; i++)
        {
            foreach (Guid markId in groups[i].MarkIds)
            {
                // If a mark id appears in more than one group, the later group wins, so each mark
                // carries exactly one group index.
                groupOfMark[markId] = i;
            }
        }

        var headed = new HashSet<int>();
        // Walking the sorted list, the first mark seen for a group claims the head; HashSet.Add
        // returns false for every later mark of that group.
        foreach ((SceneFeedbackMark mark, _, _) in anchored)
        {
            if (!groupOfMark.TryGetValue(mark.AnnotationId, out int group))
            {
                continue;
            }

            bool isHead = headed.Add(group);
            result[mark.AnnotationId] = new MarkAgreement(groups[group].ReaderCount, isHead);
        }

        return result;
    }

    private void Apply(
        SceneFeedbackDigest digest,
        IReadOnlyList<(SceneFeedbackMarkRow Row, SceneReaderMarkSpan Span)> placed,
        IReadOnlyList<SceneFeedbackMarkRow> unplaced,
        bool hasMissingSnapshot)
    {
        // Rows are reconciled in place rather than cleared, so unchanged rows keep their position
        // and their bound commands while unequal ones are swapped.
        Reconcile(Metrics, digest.Metrics
            .Select(metric => new SceneFeedbackMetricRow(
                metric.Name,
                FormatAverage(metric.Average),
                FormatScoreCount(metric.ScoreCount)))
            .ToList());

        Reconcile(Comments, digest.Comments
            .Select(comment => new SceneFeedbackCommentRow(
                DisplayName(comment.ReaderName),
                comment.RoundName,
                comment.Text,
                Initial(comment.ReaderName),
                comment.Disposition,
                BuildSetDispositionCommand(comment.DispositionKey)))
            .ToList());

        Reconcile(PlacedMarks, placed.Select(entry => entry.Row).ToList());
        Reconcile(UnplacedMarks, unplaced);

        Headline = BuildHeadline(digest);
        HasFeedback = !digest.IsEmpty;
        HasMissingSnapshot = hasMissingSnapshot;
        // HasUnplacedMarks is computed from the collection, so its change has to be raised by hand
        // after UnplacedMarks is reconciled.
        OnPropertyChanged(nameof(HasUnplacedMarks));

        // The list is replaced and the event is always raised, even when it is empty, so the
        // annotation service drops tints for marks that have gone.
        _inlineMarks = placed.Select(entry => entry.Span).ToList();
        InlineMarksChanged?.Invoke();
    }

    private SceneFeedbackMarkRow BuildMarkRow(
        SceneFeedbackMark mark,
        ProseAnchor anchor,
        string caveat,
        MarkAgreement agreement) =>
        new(
            mark.AnnotationId,
            DisplayName(mark.ReaderName),
            mark.RoundName,
            Initial(mark.ReaderName),
            mark.Excerpt,
            mark.Comment,
            anchor.Tier,
            anchor.Start,
            anchor.Length,
            caveat,
            mark.Reaction,
            mark.Disposition,
            BuildSetDispositionCommand(mark.DispositionKey),
            agreement.IsInAgreement,
            AgreementText(agreement),
            anchor.IsPlaced ? BuildRevealCommand(mark.AnnotationId) : null);

    /// <summary>
    /// Commands are cached per annotation id, so a reconciled row keeps the same ICommand instance
    /// and equal rows compare equal; the cache is never trimmed while the view model lives.
    /// </summary>
    private ICommand BuildRevealCommand(Guid annotationId)
    {
        if (_revealCommands.TryGetValue(annotationId, out ICommand? command))
        {
            return command;
        }

        var relay = new RelayCommand(() => RevealMarkRequested?.Invoke(annotationId));
        _revealCommands[annotationId] = relay;
        return relay;
    }

    /// <summary>Describes the placed marks covering an offset, one line each; empty when none.</summary>
    public string DescribeMarksAt(int offset)
    {
        // Start is inclusive and the end exclusive: a row at 10 with length 5 covers offsets 10 to
        // 14, and a zero-length row covers nothing.
        var described = PlacedMarks
            .Where(row => offset >= row.Start && offset < row.Start + row.Length)
            .Select(DescribeMark)
            .ToList();

        return described.Count == 0 ? string.Empty : string.Join(Environment.NewLine, described);
    }

    private static string DescribeMark(SceneFeedbackMarkRow row)
    {
        var parts = new List<string> { row.ReaderName };
        if (row.HasReaction)
        {
            parts.Add(row.ReactionLabel);
        }

        parts.Add(row.HasComment ? row.Comment : MarkedOnlyText);
        if (row.HasCaveat)
        {
            parts.Add(row.Caveat);
        }

        return string.Join(" · ", parts);
    }

    /// <summary>Only a group's head carries the count; every other mark says nothing.</summary>
    private static string AgreementText(MarkAgreement agreement) =>
        agreement.IsGroupHead
            ? $"{Count(agreement.ReaderCount, "reader", "readers")} marked this passage"
            : string.Empty;

    /// <summary>
    /// Cached per disposition key for the same reason: a rebuilt row with an unchanged key reuses
    /// the command and does not look changed to Reconcile.
    /// </summary>
    private ICommand BuildSetDispositionCommand(BetaFeedbackDispositionKey key)
    {
        if (_dispositionCommands.TryGetValue(key, out ICommand? command))
        {
            return command;
        }

        var relay = new RelayCommand<BetaFeedbackDisposition>(
            disposition => _source.SetDisposition(key, disposition));
        _dispositionCommands[key] = relay;
        return relay;
    }

    private static string BuildHeadline(SceneFeedbackDigest digest)
    {
        if (digest.IsEmpty)
        {
            return "No reader feedback for this scene yet";
        }

        var parts = new List<string> { Count(digest.ReaderCount, "reader", "readers") };
        if (digest.NoteCount > 0)
        {
            parts.Add(Count(digest.NoteCount, "note", "notes"));
        }

        if (digest.ReactionCount > 0)
        {
            parts.Add(Count(digest.ReactionCount, "reaction", "reactions"));
        }

        if (digest.UnresolvedCount > 0)
        {
            parts.Add(Count(digest.UnresolvedCount, "unresolved", "unresolved"));
        }

        return string.Join(" · ", parts);
    }

    private static string Count(int value, string singular, string plural) =>
        $"{value} {(value == 1 ? singular : plural)}";

    /// <summary>
    /// One decimal place, formatted with the current culture; 3.46 shows as "3.5" here, or with a
    /// comma in cultures that use one.
    /// </summary>
    private static string FormatAverage(double average) => average.ToString("0.0");

    private static string FormatScoreCount(int scoreCount) => Count(scoreCount, "score", "scores");

    private static string DisplayName(string readerName)
    {
        // Whitespace-only names count as empty, so they read as "Unnamed reader" and take the "?"
        // initial.
        string trimmed = readerName.Trim();
        return trimmed.Length == 0 ? "Unnamed reader" : trimmed;
    }

    private static string Initial(string readerName)
    {
        string trimmed = readerName.Trim();
        // Takes the first UTF-16 char, so a name that starts with a surrogate pair gets half a
        // character as its initial.
        return trimmed.Length == 0 ? "?" : trimmed[..1].ToUpperInvariant();
    }

    /// <summary>Value rebinds keep positions stable; rows the source no longer has are removed.</summary>
    private static void Reconcile<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
    {
        for (int index = 0; index < desired.Count; index++)
        {
            if (index < target.Count)
            {
                // Equality is T's default comparer, so record rows compare by value and an
                // unchanged row raises no Replace notification.
                if (!EqualityComparer<T>.Default.Equals(target[index], desired[index]))
                {
                    target[index] = desired[index];
                }
            }
            else
            {
                target.Add(desired[index]);
            }
        }

        // Extra rows are trimmed from the end; an empty desired list clears the collection.
        while (target.Count > desired.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    /// <summary>
    /// One mark's standing within its agreement group — the count lives here, on the
    /// group's headline (<see cref="IsGroupHead"/>), never on the row it would
    /// duplicate into.
    /// </summary>
    private readonly record struct MarkAgreement(int ReaderCount, bool IsGroupHead)
    {
        /// <summary>
        /// Alone is default, so its ReaderCount is 0: it reads as not in agreement, is never a
        /// head, and shows no agreement text.
        /// </summary>
        public bool IsInAgreement => ReaderCount > 0;

        /// <summary>No group: a lone mark agrees with nothing and says nothing.</summary>
        public static MarkAgreement Alone => default;
    }
}
