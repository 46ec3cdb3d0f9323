using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.Core.Text;
using System.Windows.Input;
using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One contributing mark that could not be placed in the text on show, together
/// with why — local on each pass.
/// </summary>
public sealed record BetaPeekOrphanVm(string ReaderName, string Excerpt, string Comment, string Reason)
{
    /// <summary>The excerpt, quote-wrapped for display.</summary>
    public string QuotedExcerpt => $"“{Excerpt}”";

    /// <summary>Whether there is a comment to show beside the excerpt.</summary>
    public bool HasComment => Comment.Length > 0;
}

/// <summary>
/// What the beta peek shows: one snapshot — the manuscript as the reader had it
/// — the other the manuscript as it stands now (absent when the scene was
/// removed since the pass). Whichever is absent cannot be chosen, and the
/// remaining one is shown.
/// </summary>
public sealed partial class BetaSnapshotPeekVm : ObservableObject
{
    /// <summary>Reason an orphan shows when its artifact cannot be opened.</summary>
    public const string MissingSnapshotTooltip = "Snapshot missing.";

    /// <summary>What the current tab shows when the scene is gone.</summary>
    public const string MissingSceneTooltip =
        "This scene is not in the story any more, so there is nothing current to show.";

    /// <summary>
    /// Reason given to an orphan whose artifact text cannot be had, whether from this peek or from
    /// the host.
    /// </summary>
    private const string NoSnapshotReason = "Snapshot missing.";
    private const string NotInThisReadingReason = "This passage is not in the text shown here.";
    private const string ApproximateCaveat = "Text changed since this review";
    private const string MarkedOnlyText = "Marked this passage";
    private const string UnnamedReaderText = "A reader";

    private readonly string _asReviewedText;
    private readonly string _currentText;
    private readonly IReadOnlyList<BetaPeekMark> _marks;

    /// <summary>The artifact behind the snapshot tab, so a mark on that very text needs no drift.</summary>
    private readonly Guid _asReviewedArtifactId;

    /// <summary>The annotation the peek was opened on, picked out with the background mark.</summary>
    private readonly Guid _openedAnnotationId;

    /// <summary>Opens a contributing mark's artifact, read only — null when it is gone.</summary>
    private readonly Func<Guid, string?>? _snapshotTextFor;
    private readonly int? _initialScrollStart;

    /// <summary>
    /// Switching tabs raises every property derived from the open text. Each tab's placement then
    /// comes from _placements rather than being placed again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCurrent))]
    [NotifyPropertyChangedFor(nameof(ProseText))]
    [NotifyPropertyChangedFor(nameof(Washes))]
    [NotifyPropertyChangedFor(nameof(HasWashes))]
    [NotifyPropertyChangedFor(nameof(OrphanMarks))]
    [NotifyPropertyChangedFor(nameof(HasOrphanMarks))]
    [NotifyPropertyChangedFor(nameof(OrphanHeadline))]
    private bool _isAsReviewed;

    /// <summary>
    /// Placing every mark runs the word diff and the drift map, and the getter
    /// is asked for on each pass, so each tab's answer is kept until the marks
    /// are made again. The reading and the current text are fixed for the life
    /// of the peek and the marks are immutable, so the cache never goes stale.
    /// </summary>
    private readonly Dictionary<bool, MarkPlacement> _placements = [];

    /// <param name="settings">The writer's appearance settings, used to theme the peek's text.</param>
    public BetaSnapshotPeekVm(
        string title,
        string positionText,
        string readerName,
        string? asReviewedText,
        string? currentText,
        ICommand closeCommand,
        ISettingsService settings,
        IReadOnlyList<BetaPeekMark>? marks = null,
        Guid asReviewedArtifactId = default,
        Guid openedAnnotationId = default,
        Func<Guid, string?>? snapshotTextFor = null,
        int? openedAnnotationStart = null)
    {
        // Only the title must have visible text. The position and reader name may be empty but not
        // null.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(positionText);
        ArgumentNullException.ThrowIfNull(readerName);
        ArgumentNullException.ThrowIfNull(closeCommand);
        ArgumentNullException.ThrowIfNull(settings);

        Settings = settings;
        CloseCommand = closeCommand;

        Title = title;
        PositionText = positionText;
        ReaderName = readerName;
        // Presence goes by null, not emptiness. An empty snapshot still counts as present and
        // opens as a blank tab.
        HasAsReviewed = asReviewedText is not null;
        HasCurrent = currentText is not null;
        // A missing text is stored as empty so ProseText is never null. Place treats empty text as
        // having nothing to place.
        _asReviewedText = asReviewedText ?? string.Empty;
        _currentText = currentText ?? string.Empty;
        // No marks gives an empty wash list and an empty orphan list on both tabs.
        _marks = marks ?? [];
        _asReviewedArtifactId = asReviewedArtifactId;
        _openedAnnotationId = openedAnnotationId;
        _snapshotTextFor = snapshotTextFor;
        _initialScrollStart = openedAnnotationStart;

        // Open on the snapshot when there is one, otherwise on the current text.
        _isAsReviewed = HasAsReviewed;
    }

    /// <summary>Closes the peek. Never null.</summary>
    public ICommand CloseCommand { get; }

    /// <summary>
    /// The writer's appearance settings, exposed for the read-only document
    /// view's bindings.
    /// </summary>
    public ISettingsService Settings { get; }

    /// <summary>One-shot hint for the beta document view: scroll to this start offset after open.</summary>
    public int? InitialScrollStart => _initialScrollStart;

    /// <summary>Dialog title: what the reader was reading. Never null or empty.</summary>
    public string Title { get; }

    /// <summary>
    /// Where in the prose the passage sits (e.g. "Chapter 3 · Arrival"
    /// or "Appendix: Maps").
    /// Empty when the scene is gone or the position is not known; never null.
    /// </summary>
    public string PositionText { get; }

    /// <summary>Whether the position line has anything to show.</summary>
    public bool HasPositionText => PositionText.Length > 0;

    /// <summary>
    /// The name the reader gave. Empty for a reader with none; never null.
    /// </summary>
    public string ReaderName { get; }

    /// <summary>Whether a name is known to show beside the reading.</summary>
    public bool HasReaderName => ReaderName.Length > 0;

    /// <summary>True when there is a snapshot — the text the reader actually had.</summary>
    public bool HasAsReviewed { get; }

    /// <summary>True when there is a current scene — where the passage came from today.</summary>
    public bool HasCurrent { get; }

    /// <summary>Tooltip for the snapshot tab.</summary>
    public string AsReviewedTooltip =>
        HasAsReviewed
            ? "The manuscript exactly as this reader read it."
            : MissingSnapshotTooltip;

    /// <summary>Tooltip for the current tab.</summary>
    public string CurrentTooltip =>
        HasCurrent
            ? "The scene as the story has it now."
            : MissingSceneTooltip;

    /// <summary>True when neither text is available — only the dialog's header remains.</summary>
    public bool HasNeitherSource => !HasAsReviewed && !HasCurrent;

    /// <summary>True when the current text is shown.</summary>
    public bool IsCurrent => !IsAsReviewed;

    [RelayCommand]
    private void ShowAsReviewed()
    {
        // An absent tab cannot be chosen, so the command does nothing rather than showing an empty
        // text.
        if (HasAsReviewed)
        {
            IsAsReviewed = true;
        }
    }

    [RelayCommand]
    private void ShowCurrent()
    {
        if (HasCurrent)
        {
            IsAsReviewed = false;
        }
    }

    /// <summary>The text the open tab shows — never null, possibly empty.</summary>
    public string ProseText => IsAsReviewed ? _asReviewedText : _currentText;

    /// <summary>The reader's marks placed on <see cref="ProseText"/>.</summary>
    public IReadOnlyList<ProseWashSpan> Washes => Placement.Washes;

    /// <summary>Contributing marks this pass could not place, with why — local.</summary>
    public IReadOnlyList<BetaPeekOrphanVm> OrphanMarks => Placement.Orphans;

    public bool HasOrphanMarks => OrphanMarks.Count > 0;

    /// <summary>The orphan strip's headline for this pass.</summary>
    public string OrphanHeadline => OrphanMarks.Count == 1
        ? "1 marked passage is not in this reading"
        : $"{OrphanMarks.Count:N0} marked passages are not in this reading";

    public bool HasWashes => Washes.Count > 0;

    /// <summary>The current tab's placement, made on first ask and remembered.</summary>
    private MarkPlacement Placement
    {
        get
        {
            // The key is the tab flag, so at most two placements are ever kept.
            if (_placements.TryGetValue(IsAsReviewed, out var cached))
            {
                return cached;
            }

            // ProseText is read under the same IsAsReviewed value used as the key, so the entry
            // matches its tab.
            var placed = Place(ProseText);
            _placements[IsAsReviewed] = placed;
            return placed;
        }
    }

    /// <summary>
    /// Places every mark on <paramref name="targetText"/>. The host has already
    /// resolved each mark to a window of one text; here the current text is the
    /// awkward case, because almost all the work is still true of it — so the
    /// exact recorded text keeps its window, a nearly-unchanged passage is said
    /// to be approximate, and only a genuinely rewritten one is adrift. An
    /// unlocatable mark is never a failure: it goes in the orphan list with why.
    /// </summary>
    private MarkPlacement Place(string targetText)
    {
        // With empty text or no marks, nothing is placed and nothing is orphaned either. Marks on
        // a blank reading are therefore not listed as missing.
        if (targetText.Length == 0 || _marks.Count == 0)
        {
            return new MarkPlacement([], []);
        }

        // The drift maps live only for this pass, one per artifact.
        var drifts = new Dictionary<Guid, ProseDriftMap>();
        var washes = new List<ProseWashSpan>();
        var orphans = new List<BetaPeekOrphanVm>();

        foreach (var mark in _marks)
        {
            var recorded = RecordedTextFor(mark.ArtifactId);
            // With no recorded text there is nothing to map from, so the mark is orphaned with the
            // missing-snapshot reason.
            if (recorded is null)
            {
                orphans.Add(Orphan(mark, NoSnapshotReason));
                continue;
            }

            // Ordinal equality means only byte-identical text keeps the stored window unchecked by
            // the diff. Any difference, even in case, goes through the drift map.
            var anchor = string.Equals(recorded, targetText, StringComparison.Ordinal)
                ? RecordedAnchor(mark, targetText)
                : DriftFor(drifts, mark.ArtifactId, recorded, targetText)
                    .Anchor(mark.SnapshotStart, mark.SnapshotLength, mark.Excerpt);

            // An anchor the drift map cannot settle becomes an orphan, never an error.
            if (!anchor.IsPlaced)
            {
                orphans.Add(Orphan(mark, NotInThisReadingReason));
                continue;
            }

            // The Approximate tier both tints the wash and adds the caveat to its hover line.
            var approximate = anchor.Tier == ProseAnchorTier.Approximate;
            // The opened mark is picked out only for a real id. A default id would otherwise match
            // every mark whose annotation id is also empty.
            washes.Add(new ProseWashSpan(
                anchor.Start,
                anchor.Length,
                ReaderMarkWash.For(
                    approximate,
                    mark.IsReactionOnly,
                    mark.AnnotationId == _openedAnnotationId && _openedAnnotationId != Guid.Empty),
                DisplayName(mark.ReaderName),
                HoverDetail(mark, approximate)));
        }

        // Washes are ordered by start offset. List.Sort is unstable, so marks sharing a start keep
        // no set order.
        washes.Sort((first, second) => first.Start.CompareTo(second.Start));

        return new MarkPlacement(washes, orphans);
    }

    /// <summary>
    /// The snapshot tab holds the artifact the marks were taken off, so its
    /// answer is the text itself rather than another drift; any other artifact
    /// is read by the host.
    /// </summary>
    private string? RecordedTextFor(Guid artifactId)
    {
        // Without a snapshot, _asReviewedText is empty and a default artifact id could still
        // match. The check sends such marks to the host instead.
        if (HasAsReviewed && artifactId == _asReviewedArtifactId)
        {
            return _asReviewedText;
        }

        // With no callback the answer is null, so every mark on another artifact is orphaned.
        return _snapshotTextFor?.Invoke(artifactId);
    }

    /// <summary>
    /// The mark's own window, taken as given when the recorded text <i>is</i> the
    /// target — but still checked, because a window that is empty or falls outside
    /// the text would wash the wrong words; such a mark is orphaned instead.
    /// </summary>
    private static ProseAnchor RecordedAnchor(BetaPeekMark mark, string text)
    {
        // For example, on a 10-character text, start 8 with length 3 ends at 11 and is orphaned. A
        // zero-length window is orphaned too.
        if (mark.SnapshotLength <= 0
            || mark.SnapshotStart < 0
            || mark.SnapshotStart + mark.SnapshotLength > text.Length)
        {
            return ProseAnchor.Orphaned;
        }

        return new ProseAnchor(ProseAnchorTier.Exact, mark.SnapshotStart, mark.SnapshotLength);
    }

    /// <remarks>
    /// The map is cached per artifact for this placement pass (keyed on the
    /// artifact, not the excerpt), so settling many marks on one scene diffs
    /// that scene once.
    /// </remarks>
    private static ProseDriftMap DriftFor(
        Dictionary<Guid, ProseDriftMap> cache, Guid artifactId, string recordedText, string targetText)
    {
        // The key is the artifact alone. This holds because the target text is the same for the
        // whole pass.
        if (cache.TryGetValue(artifactId, out var cached))
        {
            return cached;
        }

        var built = ProseDriftMap.Build(recordedText, targetText);
        cache[artifactId] = built;
        return built;
    }

    private static BetaPeekOrphanVm Orphan(BetaPeekMark mark, string reason) =>
        new(DisplayName(mark.ReaderName), mark.Excerpt, mark.Comment, reason);

    private static string HoverDetail(BetaPeekMark mark, bool isApproximate)
    {
        // A mark without a comment still gets a hover line.
        var message = mark.Comment.Length > 0 ? mark.Comment : MarkedOnlyText;
        // For example, a comment "Too slow" on a drifted passage reads "Too slow · Text changed
        // since this review".
        return isApproximate ? $"{message} · {ApproximateCaveat}" : message;
    }

    /// <summary>The name a wash speaks under — "A reader" for an unnamed one.</summary>
    private static string DisplayName(string readerName)
    {
        // A whitespace-only name counts as unnamed and shows as "A reader".
        var trimmed = readerName.Trim();
        return trimmed.Length > 0 ? trimmed : UnnamedReaderText;
    }

    /// <summary>What <see cref="Placement"/> remembers for one tab's text.</summary>
    private sealed record MarkPlacement(
        IReadOnlyList<ProseWashSpan> Washes, IReadOnlyList<BetaPeekOrphanVm> Orphans);
}
