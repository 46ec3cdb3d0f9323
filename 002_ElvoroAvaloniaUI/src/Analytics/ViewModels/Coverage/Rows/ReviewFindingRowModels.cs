/*
 * View models for the review and annotations report: finding rows, their per-kind groups, muted
 * kinds, and per-scene annotation blocks with background-note sub-groups. Each constructor
 * computes its display values once and turns the owner's callbacks into RelayCommands that carry
 * the relevant id or kind. The one later mutation path is renames: RefreshSceneTitles updates the
 * scene links and rewrites the quoted old titles in Message, then rebuilds MessageParts.
 * SceneAnnotationGroupVm.RefreshTitle updates a block's title in place, so its expansion state is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Review;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;

/// <summary> One review finding row: concrete title/detail, highlighted anchor, severity icon, ignore. </summary>
public sealed partial class ReviewFindingRowVm : CoverageIssueRowVm
{
    /// <summary>
    /// All display values are fixed here, except Message and MessageParts, which RefreshSceneTitles
    /// can later replace.
    /// </summary>
    public ReviewFindingRowVm(
        ReviewFinding finding,
        Action<TagId> navigateToTag,
        Action<SceneId> navigateToScene,
        string ignoreKey,
        Action<string> ignore,
        Action<ReviewFinding>? drillIn,
        BaseTag? tag = null,
        BaseTag? relatedTag = null,
        WorkspaceSearchTarget? workspaceTarget = null,
        Action<WorkspaceSearchTarget>? navigateToWorkspace = null)
        : base(ignoreKey, ignore)
    {
        Finding = finding;
        Kind = finding.Kind;
        Severity = finding.Severity;
        Label = ReviewFindingKindDisplay.Label(finding.Kind);
        // A blank or whitespace message becomes "Review finding", so BuildMessageParts always
        // receives a non-blank string.
        Message = string.IsNullOrWhiteSpace(finding.Message) ? "Review finding" : finding.Message;
        Explanation = ReviewFindingKindDisplay.Explanation(finding.Kind);
        IconKind = ReviewFindingKindDisplay.Glyph(finding.Kind);
        IconBrush = CoverageSeverityDisplay.Brush(Severity);
        Target = finding.Target;
        var markerFallback = TagBrush.DefaultFallback;
        // The marker is built from the possibly null tag. TagName then drives HasTagAnchor and the
        // exact-text anchor matching in BuildMessageParts.
        var markerTag = TagMarker.From(tag, markerFallback, string.Empty);
        TagName = markerTag.Name;
        TagMarkerImage = markerTag.Image;
        TagInitial = markerTag.Initial;
        TagMarkerBrush = markerTag.Brush;
        TagMarkerGlyph = markerTag.Glyph;
        TagMarkerGlyphWeight = markerTag.GlyphWeight;
        RelatedTagName = relatedTag?.Name ?? string.Empty;
        var tagId = new TagId(finding.TagId);
        var relatedTagId = new TagId(finding.RelatedTagId);
        // A finding whose TagId is TagId.None gets no command, so a matching anchor part is still
        // flagged but not clickable.
        NavigateCommand = tagId != TagId.None ? BuildNavigate(navigateToTag, tagId) : null;
        // The local is kept so the constructor's BuildMessageParts call and RelatedNavigateCommand
        // share the same command instance.
        var relatedNavigate = relatedTagId != TagId.None ? BuildNavigate(navigateToTag, relatedTagId) : null;
        RelatedNavigateCommand = relatedNavigate;
        // ToList fixes the link instances. RefreshSceneTitles updates these same objects, and
        // BuildMessageParts matches against them.
        AffectedScenes = finding.AffectedScenes
            .Select(scene => new AffectedSceneLinkVm(scene, navigateToScene))
            .ToList();
        MessageParts = BuildMessageParts(Message, TagName, NavigateCommand, RelatedTagName, relatedNavigate, AffectedScenes);
        // Workspace navigation needs both a target and a callback. When present it takes
        // precedence over drillIn. Otherwise drillIn receives the finding, and with neither
        // callback DrillInCommand is null.
        UsesWorkspaceNavigation = workspaceTarget.HasValue && navigateToWorkspace is not null;
        DrillInCommand = UsesWorkspaceNavigation
            ? new RelayCommand(() => navigateToWorkspace!(workspaceTarget!.Value))
            : drillIn is not null
                ? new RelayCommand(() => drillIn(finding))
                : null;
    }

    public bool HasTagAnchor => !string.IsNullOrWhiteSpace(TagName);
    public bool HasNoTagAnchor => !HasTagAnchor;
    public string TagName { get; }
    public ImageAsset? TagMarkerImage { get; }
    public string TagInitial { get; }
    public IBrush TagMarkerBrush { get; }
    public string TagMarkerGlyph { get; }
    public Elvoro.Rendering.Media.Phosphor.PhosphorWeight TagMarkerGlyphWeight { get; }
    public string RelatedTagName { get; }
    public RelayCommand? RelatedNavigateCommand { get; }
    /// <summary>
    /// The setter is private because RefreshSceneTitles swaps the list and raises the change
    /// notification itself.
    /// </summary>
    public IReadOnlyList<ReviewMessagePartVm> MessageParts { get; private set; }

    public int AffectedSceneCount => AffectedScenes.Count;
    public bool HasSingleAffectedScene => AffectedScenes.Count == 1;
    public AffectedSceneLinkVm? SingleAffectedScene => AffectedScenes.Count == 1 ? AffectedScenes[0] : null;

    /// <summary> The underlying finding. </summary>
    public ReviewFinding Finding { get; }
    public ReviewFindingKind Kind { get; }
    public ReviewSeverity Severity { get; }
    public string Label { get; }
    public string Message { get; private set; }
    public string Explanation { get; }
    public string IconKind { get; }
    public IBrush IconBrush { get; }
    public ReviewFindingTarget? Target { get; }
    public RelayCommand? DrillInCommand { get; }
    public string DrillInToolTip => UsesWorkspaceNavigation ? "Open in Workspace" : "Open related view";
    public bool UsesWorkspaceNavigation { get; }
    /// <summary>
    /// A command alone is not enough: the finding also needs a Target, and its kind must allow
    /// drill-in.
    /// </summary>
    public bool CanDrillIn => DrillInCommand is not null && Target is not null
        && ReviewFindingKindDisplay.OffersDrillIn(Kind);
    public IReadOnlyList<AffectedSceneLinkVm> AffectedScenes { get; }
    public bool HasAffectedScenes => AffectedScenes.Count > 0;
    public bool HasMultipleAffectedScenes => AffectedScenes.Count > 1;

    /// <summary>
    /// The source generator produces the observable IsAffectedScenesExpanded property from this
    /// field.
    /// </summary>
    [ObservableProperty]
    private bool _isAffectedScenesExpanded;

    /// <summary>
    /// Applies renamed scene titles to the summary text and precomputed navigation parts. Only
    /// complete original title tokens are changed, so user finding text outside those tokens is
    /// preserved verbatim.
    /// </summary>
    public void RefreshSceneTitles(IReadOnlyDictionary<Guid, string> sceneTitles)
    {
        // Old titles are captured before any link is refreshed, because the message rewrite below
        // searches for the old text.
        var previousTitles = AffectedScenes.Select(scene => scene.SceneTitle).ToArray();
        var changed = false;
        for (var index = 0; index < AffectedScenes.Count; index++)
        {
            var scene = AffectedScenes[index];
            // Scenes missing from the dictionary keep their current titles.
            if (!sceneTitles.TryGetValue(scene.SceneId.Value, out var currentTitle))
                continue;
            // The incoming title is compared in normalized form. A whitespace-only title is
            // compared as "Untitled scene", so if the link already shows that text, nothing
            // changes.
            if (string.Equals(previousTitles[index], NormalizeSceneTitle(currentTitle), StringComparison.Ordinal))
                continue;
            scene.RefreshTitle(currentTitle);
            changed = true;
        }

        // With no real rename, Message and MessageParts are left untouched.
        if (!changed)
            return;

        var message = Message;
        // searchStart carries over between scenes, so each scene rewrites the next occurrence
        // after the previous one. With two scenes both titled A and the message "A" vs "A" in
        // quotes, the first scene rewrites the first token and the second scene rewrites the
        // second.
        var searchStart = 0;
        for (var index = 0; index < AffectedScenes.Count; index++)
        {
            message = ReplaceQuotedOccurrence(
                message, previousTitles[index], AffectedScenes[index].SceneTitle, ref searchStart);
        }

        Message = message;
        MessageParts = BuildMessageParts(
            message, TagName, NavigateCommand, RelatedTagName, RelatedNavigateCommand, AffectedScenes);
        // MessageParts has no generated notification, so bindings are told explicitly.
        OnPropertyChanged(nameof(MessageParts));
    }

    private static IReadOnlyList<ReviewMessagePartVm> BuildMessageParts(
        string message,
        string tagName,
        RelayCommand? navigateCommand,
        string relatedTagName,
        RelayCommand? relatedNavigateCommand,
        IReadOnlyList<AffectedSceneLinkVm> affectedScenes)
    {
        // The working copy lets each scene link be claimed by at most one part. Repeated identical
        // titles therefore map to successive scenes in order.
        var sceneCandidates = affectedScenes.ToList();
        return ReviewMessageParts
            .Split(message)
            .Select(part =>
            {
                // Only distinct parts whose text equals the tag name exactly (ordinal comparison)
                // become anchors. A blank tag name never matches.
                var isTagAnchor = part.IsDistinct && !string.IsNullOrWhiteSpace(tagName)
                    && string.Equals(part.Text, tagName, StringComparison.Ordinal);
                var isRelatedTagAnchor = part.IsDistinct && !string.IsNullOrWhiteSpace(relatedTagName)
                    && string.Equals(part.Text, relatedTagName, StringComparison.Ordinal);
                // A part matching a tag name is never also treated as a scene, so tag anchors win
                // over scene titles.
                var scene = !isTagAnchor && !isRelatedTagAnchor && part.IsDistinct
                    ? sceneCandidates.FirstOrDefault(candidate =>
                        string.Equals(candidate.SceneTitle, part.Text, StringComparison.Ordinal))
                    : null;
                if (scene is not null)
                    sceneCandidates.Remove(scene);
                // Navigation precedence is tag, then related tag, then the matched scene's
                // command. A plain part gets null.
                var navigate = isTagAnchor
                    ? navigateCommand
                    : isRelatedTagAnchor
                        ? relatedNavigateCommand
                        : scene?.NavigateCommand;
                return new ReviewMessagePartVm(part.Text, part.IsDistinct, isTagAnchor || isRelatedTagAnchor,
                    scene is not null, navigate);
            })
            .ToList();
    }

    /// <summary>
    /// This mirrors the fallback used by SceneAnnotationGroupVm.RefreshTitle.
    /// </summary>
    private static string NormalizeSceneTitle(string? title)
        => string.IsNullOrWhiteSpace(title) ? "Untitled scene" : title!;

    private static string ReplaceQuotedOccurrence(
        string message, string previousTitle, string currentTitle, ref int searchStart)
    {
        const string straightQuote = "\"";
        const string openCode = "«";
        const string closeCode = "»";
        var sourceToken = straightQuote + previousTitle + straightQuote;
        var localizedSourceToken = openCode + previousTitle + closeCode;
        // Both quoting styles are searched from searchStart. The earlier match wins: if the
        // guillemet token is found at 5 and the straight-quoted one at 12, the guillemet token is
        // used.
        var straightIndex = message.IndexOf(sourceToken, searchStart, StringComparison.Ordinal);
        var localizedIndex = message.IndexOf(localizedSourceToken, searchStart, StringComparison.Ordinal);
        var useLocalized = localizedIndex >= 0 && (straightIndex < 0 || localizedIndex < straightIndex);
        var token = useLocalized ? localizedSourceToken : sourceToken;
        var index = useLocalized ? localizedIndex : straightIndex;
        // If neither token exists at or after searchStart, the message is returned unchanged and
        // searchStart stays where it was.
        if (index < 0)
            return message;
        // An unchanged title still advances searchStart past its token, so the next scene does not
        // match this same occurrence.
        if (string.Equals(previousTitle, currentTitle, StringComparison.Ordinal))
        {
            searchStart = index + token.Length;
            return message;
        }
        var replacement = useLocalized
            ? openCode + currentTitle + closeCode
            : straightQuote + currentTitle + straightQuote;
        // searchStart moves past the inserted text, so a new title that contains an old title is
        // not matched again by a later scene.
        searchStart = index + replacement.Length;
        return message[..index] + replacement + message[(index + token.Length)..];
    }
}

/// <summary> A collapsible section of the open list for one category (heading mirrors the category). </summary>
public sealed partial class ReviewKindGroupVm : ObservableObject
{
    /// <summary>
    /// Severity, label and icon are derived from the kind rather than from the rows, so an empty
    /// group still shows its heading.
    /// </summary>
    public ReviewKindGroupVm(
        ReviewFindingKind kind,
        IReadOnlyList<ReviewFindingRowVm> rows,
        Action<ReviewFindingKind> ignoreType)
    {
        Kind = kind;
        Severity = ReviewFindingKindDisplay.Severity(kind);
        Label = ReviewFindingKindDisplay.Label(kind);
        Explanation = ReviewFindingKindDisplay.Explanation(kind);
        IconKind = ReviewFindingKindDisplay.Glyph(kind);
        IconBrush = CoverageSeverityDisplay.Brush(Severity);
        SeverityLabel = CoverageSeverityDisplay.Label(Severity);
        Rows = rows;
        // Count is a snapshot of the list passed in at construction.
        Count = rows.Count;
        // The command passes the whole kind to the owner, which muting applies to every finding of
        // that type.
        IgnoreTypeCommand = new RelayCommand(() => ignoreType(kind));
    }

    public ReviewFindingKind Kind { get; }
    public ReviewSeverity Severity { get; }
    public string Label { get; }
    public string Explanation { get; }
    public string IconKind { get; }
    public IBrush IconBrush { get; }
    public string SeverityLabel { get; }
    public IReadOnlyList<ReviewFindingRowVm> Rows { get; }
    public int Count { get; }

    /// <summary>
    /// Groups start expanded.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;

    public RelayCommand IgnoreTypeCommand { get; }
}

/// <summary> A muted finding type in the Ignored tab. </summary>
public sealed class MutedReviewTypeVm
{
    /// <summary>
    /// Restoring passes the kind back through the owner's callback.
    /// </summary>
    public MutedReviewTypeVm(ReviewFindingKind kind, Action<ReviewFindingKind> restore)
    {
        Kind = kind;
        Label = ReviewFindingKindDisplay.Label(kind);
        RestoreCommand = new RelayCommand(() => restore(kind));
    }

    public ReviewFindingKind Kind { get; }
    public string Label { get; }
    public RelayCommand RestoreCommand { get; }
}

/// <summary>
/// One annotation (note or comment) in the scene-annotations view.
/// </summary>
public sealed class SceneAnnotationRowVm
{
    /// <summary>
    /// Null body or excerpt throws ArgumentNullException, so HasAnchorExcerpt can read Length
    /// safely.
    /// </summary>
    public SceneAnnotationRowVm(SceneAnnotationKind kind, string body, string anchorExcerpt, bool isResolved)
    {
        System.ArgumentNullException.ThrowIfNull(body);
        System.ArgumentNullException.ThrowIfNull(anchorExcerpt);
        Kind = kind;
        Body = body;
        AnchorExcerpt = anchorExcerpt;
        IsResolved = isResolved;
        // Every kind other than WorkingNote is labelled "Comment".
        KindLabel = kind == SceneAnnotationKind.WorkingNote ? "Note" : "Comment";
    }

    public SceneAnnotationKind Kind { get; }
    public string KindLabel { get; }
    public string Body { get; }

    /// <summary> The text at the annotation's location - truncated, or empty when no anchor survives. </summary>
    public string AnchorExcerpt { get; }
    public bool HasAnchorExcerpt => AnchorExcerpt.Length > 0;
    public bool IsResolved { get; }
}

/// <summary> A collapsible per-scene block in the annotations view. </summary>
public sealed partial class SceneAnnotationGroupVm : ObservableObject
{
    /// <summary>
    /// This is a hand-written backing field so that SetProperty raises change notifications when
    /// RefreshTitle renames the block.
    /// </summary>
    private string _sceneTitle;

    public SceneAnnotationGroupVm(
        SceneId sceneId,
        string sceneTitle,
        IReadOnlyList<SceneAnnotationRowVm> manuscriptRows,
        IReadOnlyList<BackgroundNoteAnnotationGroupVm> noteGroups,
        Action<SceneId>? openScene)
    {
        System.ArgumentNullException.ThrowIfNull(sceneTitle);
        System.ArgumentNullException.ThrowIfNull(manuscriptRows);
        System.ArgumentNullException.ThrowIfNull(noteGroups);
        SceneId = sceneId;
        _sceneTitle = sceneTitle;
        ManuscriptRows = manuscriptRows;
        NoteGroups = noteGroups;
        // Each note group counts itself plus its comments. Two manuscript rows plus groups with
        // one comment and with none give 2 + 2 + 1 = 5. The total is fixed at construction.
        Count = manuscriptRows.Count + noteGroups.Sum(group => group.Count);
        // With no callback there is no command, and CanOpenScene reports false.
        OpenSceneCommand = openScene is null ? null : new RelayCommand(() => openScene(sceneId));
    }

    public SceneId SceneId { get; }
    public string SceneTitle
    {
        get => _sceneTitle;
        private set => SetProperty(ref _sceneTitle, value);
    }

    /// <summary> Manuscript-anchored notes and comments. </summary>
    public IReadOnlyList<SceneAnnotationRowVm> ManuscriptRows { get; }
    /// <summary>Alias for <see cref="ManuscriptRows"/>.</summary>
    public IReadOnlyList<SceneAnnotationRowVm> Rows => ManuscriptRows;
    /// <summary> Background notes with their comments. </summary>
    public IReadOnlyList<BackgroundNoteAnnotationGroupVm> NoteGroups { get; }
    public bool HasManuscriptRows => ManuscriptRows.Count > 0;
    public bool HasNoteGroups => NoteGroups.Count > 0;
    public int Count { get; }
    public RelayCommand? OpenSceneCommand { get; }
    public bool CanOpenScene => OpenSceneCommand is not null;

    /// <summary>
    /// Updates a long-lived report group after a scene rename, preserving its stable identity and
    /// expansion state while guaranteeing visible text never becomes blank.
    /// </summary>
    public void RefreshTitle(string? sceneTitle)
    {
        // The setter raises PropertyChanged only when the value actually differs.
        SceneTitle = string.IsNullOrWhiteSpace(sceneTitle) ? "Untitled scene" : sceneTitle!;
    }

    /// <summary>
    /// Expansion lives on this instance, so it survives RefreshTitle.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;
}

/// <summary>
/// One background note with its comments, retaining the source note for navigation.
/// </summary>
public sealed class BackgroundNoteAnnotationGroupVm
{
    public BackgroundNoteAnnotationGroupVm(
        BackgroundNoteId noteId,
        string noteTitle,
        IReadOnlyList<SceneAnnotationRowVm> comments,
        Action<BackgroundNoteId>? openNote)
    {
        System.ArgumentNullException.ThrowIfNull(noteTitle);
        System.ArgumentNullException.ThrowIfNull(comments);
        NoteId = noteId;
        NoteTitle = noteTitle;
        Comments = comments;
        // With no openNote callback, OpenNoteCommand is null and CanOpenNote is false.
        OpenNoteCommand = openNote is null ? null : new RelayCommand(() => openNote(noteId));
    }

    public BackgroundNoteId NoteId { get; }
    public string NoteTitle { get; }
    public IReadOnlyList<SceneAnnotationRowVm> Comments { get; }
    public bool HasComments => Comments.Count > 0;
    /// <summary>
    /// The note itself counts as one, so a note with three comments contributes 4.
    /// </summary>
    public int Count => 1 + Comments.Count;
    public RelayCommand? OpenNoteCommand { get; }
    public bool CanOpenNote => OpenNoteCommand is not null;
}
