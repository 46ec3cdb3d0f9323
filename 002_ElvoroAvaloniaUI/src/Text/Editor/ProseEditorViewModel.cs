/*
 * Keeps a prose editor in step with an IAnnotatedText target and edits its annotations and format
 * spans. Each edit is built as an identity add, replace or remove command and run through the
 * injected transient executor. When an optional registerUndo callback is given, it receives the
 * command only if the command executed. A format change first computes the desired run list,
 * normalizes it against the text, and diffs it with the live spans, so only changed spans are
 * removed or added. Annotations and spans that die on text edits are snapshotted into two
 * dictionaries and re-added when their anchors come back. RefreshFromDomain pulls the target text
 * into EditorText and strips formats the capabilities forbid.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentAvalonia.UI.Controls;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Text;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Text.Editor;

public partial class ProseEditorViewModel : ObservableObject
{
    /// <summary>
    /// Every command this class runs goes through this delegate, including the bridge commands that
    /// replay undo and redo. The constructor rejects null.
    /// </summary>
    private readonly Action<Command>          _executeTransient;

    /// <summary>
    /// The generated EditorText property calls OnEditorTextChanged, which re-raises the DisplayText
    /// and DisplayRuns notifications.
    /// </summary>
    [ObservableProperty]
    private string                            _editorText;

    /// <summary>
    /// Holds the target text as of construction or the last refresh. RefreshFromDomain compares it
    /// ordinally with Target.Text to decide whether EditorText must be rewritten.
    /// </summary>
    private string                            _lastSeenTargetText;

    /// <summary>
    /// Moves one annotation to a new range. It re-sets the target's current text with a single
    /// anchor, so the text is unchanged and only that span moves. An unknown id returns before any
    /// command is built.
    /// </summary>
    public void AdjustAnnotationSpan(AnnotationId annotationId, int newStart, int newLength, Action<Command>? registerUndo = null)
    {
        var annotation = FindAnnotation(annotationId);
        if (annotation == null) return;

        var replace    = new TextAnnotationAnchor(annotationId, newStart, newLength);
        var replaceAll = new SetAnnotatedTextCommand(Target, Target.Text, [replace],null);
        ExecuteTransient(replaceAll);
        // If the command did no work, neither undo registration nor AnnotationsChanged happens.
        if (!replaceAll.Executed) return;

        registerUndo?.Invoke(replaceAll);
        RaiseAnnotationsChanged();
    }
    /// <summary>
    /// Holds snapshots of annotations removed because their text died, keyed by id.
    /// ReconcileAnnotationDeaths re-adds them at a new position and keeps id, tag, role, note,
    /// comment and birth sequence.
    /// </summary>
    private readonly Dictionary<AnnotationId, TextAnnotation> _diedAnnotations = new();
    /// <summary>
    /// Holds format span snapshots with the same role as _diedAnnotations. ReconcileFormatDeaths
    /// reads and clears them.
    /// </summary>
    private readonly Dictionary<FormatSpanId, FormatSpan> _diedFormats = new();
    
    /// <summary>
    /// Settings, target and executeTransient throw on null. EditorText and the last-seen text both
    /// start from the target text, so a later refresh rewrites the editor only if the target
    /// changed in between. Capabilities fall back to MentionsOnly.
    /// </summary>
    public ProseEditorViewModel(IAnnotatedText target, Action<Command> executeTransient,
                                ISettingsService settings,
                                TextEditorCapabilities? capabilities = null,
                                Elvoro.AvaloniaUI.Composition.IStatusNotificationService? statusNotifications = null)
    {
        Settings      = settings ?? throw new ArgumentNullException(nameof(settings));
        StatusNotifications = statusNotifications;
        Target         = target ?? throw new ArgumentNullException(nameof(target));
        _executeTransient = executeTransient ?? throw new ArgumentNullException(nameof(executeTransient));
        _editorText       = target.Text;
        _lastSeenTargetText = target.Text;
        Capabilities      = capabilities ?? TextEditorCapabilities.MentionsOnly;
    }
    public ISettingsService             Settings { get; }
    public Elvoro.AvaloniaUI.Composition.IStatusNotificationService? StatusNotifications { get; }
    public IAnnotatedText               Target { get; }
    public TextEditorCapabilities       Capabilities { get; protected set; }
    public bool                         IsRichText => Capabilities.RichText;
    public string                       DisplayText => EditorText;
    /// <summary>
    /// Rebuilt from the target's spans on every read, so nothing is cached. RaiseDisplayChanged
    /// only tells bindings to read again.
    /// </summary>
    public IReadOnlyList<FormatRun>     DisplayRuns => FormatSpanConverter.ToRuns(Target.Formats.Items);
    /// <summary>
    /// True only while RefreshFromDomain assigns EditorText. Code reacting to EditorText changes
    /// can check it to see that the change came from the target.
    /// </summary>
    public bool                         IsRefreshing { get; protected set; }
    
    public IReadOnlyList<TextAnnotation> Annotations => Target.Annotations.Items;
    public IReadOnlyList<FormatSpan> Formats         => Target.Formats.Items;

    public event Action? AnnotationsChanged;

    /// <summary>Rich-text format changes only (inline/paragraph/list).</summary>
    public event Action? FormatsChanged;
    
    /// <summary>
    /// Pushes edited text plus annotation and format anchor positions to the target as one
    /// transient command. No undo callback is taken and no event is raised here.
    /// </summary>
    internal virtual void CommitText(string text, IReadOnlyList<TextAnnotationAnchor>? anchors, IReadOnlyList<FormatSpanAnchor>? formatAnchors)
    {
        ExecuteTransient(new SetAnnotatedTextCommand(Target, text, anchors, formatAnchors));
    }

    /// <summary>
    /// A null comment throws. An annotation with the same tag, no relational target and the same
    /// start and length already present makes the call a no-op. Otherwise a new id and the target's
    /// next birth sequence are assigned.
    /// </summary>
    public void AddAnnotation(TagId tagId, int start, int length, Action<Command>? registerUndo = null, string comment = "")
    {
        ArgumentNullException.ThrowIfNull(comment);

        if (HasAnnotation(tagId, null, start, length)) return;

        ExecuteAnnotationCommand(new IdentityAddCommand<TextAnnotation>(() => Target.Annotations, [new TextAnnotation(AnnotationId.New(), tagId, null, null, start, length, Target.NextBirthSequence(), null, comment)]), registerUndo);
    }

    /// <summary>
    /// Creates a note-only annotation with no tag. A duplicate is detected by note id, start and
    /// length.
    /// </summary>
    public void AddNoteAnnotation(BackgroundNoteId noteId, int start, int length, Action<Command>? registerUndo = null, string comment = "")
    {
        ArgumentNullException.ThrowIfNull(comment);

        if (HasNoteAnnotation(noteId, start, length)) return;

        ExecuteAnnotationCommand(new IdentityAddCommand<TextAnnotation>(() => Target.Annotations, [new TextAnnotation(AnnotationId.New(), null, null, null, start, length, Target.NextBirthSequence(), noteId, comment)]), registerUndo);
    }

    /// <summary>
    /// A tag relating to itself is ignored. The comment is always empty here.
    /// </summary>
    public void AddRelationalAnnotation(TagId tagId, TagId targetTagId, int start, int length, Action<Command>? registerUndo = null)
    {
        if (tagId == targetTagId) return;
        if (HasAnnotation(tagId, targetTagId, start, length)) return;

        ExecuteAnnotationCommand(new IdentityAddCommand<TextAnnotation>(() => Target.Annotations, [new TextAnnotation(AnnotationId.New(), tagId, targetTagId, null, start, length, Target.NextBirthSequence(), null, "")]), registerUndo);
    }

    /// <summary>
    /// Matches on all four fields exactly. Tag T at start 10 length 5 and tag T at start 10 length
    /// 6 are therefore distinct, and a null targetTagId matches only annotations without a
    /// relational target.
    /// </summary>
    protected bool HasAnnotation(TagId tagId, TagId? targetTagId, int start, int length)
    {
        return Target.Annotations.Items.Any(annotation => annotation.TagId == tagId &&
                                                          annotation.TargetTagId == targetTagId &&
                                                          annotation.Start == start &&
                                                          annotation.Length == length);
    }

    /// <summary>
    /// Ignores TagId, so only note id and range decide a duplicate.
    /// </summary>
    private bool HasNoteAnnotation(BackgroundNoteId noteId, int start, int length)
    {
        return Target.Annotations.Items.Any(annotation => annotation.NoteId == noteId &&
                                                          annotation.Start == start &&
                                                          annotation.Length == length);
    }

    /// <summary>
    /// An unknown id is a no-op. Otherwise ReplaceRole swaps in a copy that differs only in its
    /// role.
    /// </summary>
    public void SetAnnotationRole(AnnotationId annotationId, ThreadRole? role, Action<Command>? registerUndo = null)
    {
        var annotation = FindAnnotation(annotationId);
        if (annotation == null) return;

        ReplaceRole(annotation, role, registerUndo);
    }

    /// <summary>
    /// Argument checks run before the lookup, so an invalid tag/note combination throws even for an
    /// unknown annotation id.
    /// </summary>
    public void EditAnnotationContent(AnnotationId annotationId, TagId? newTagId,
        BackgroundNoteId? newNoteId, string newComment, Action<Command>? registerUndo = null)
    {
        ArgumentNullException.ThrowIfNull(newComment);

        // Exactly one of a tag or a background note.
        if ((newTagId == null) == (newNoteId == null))
            throw new ArgumentException("An annotation must target exactly one of a tag or a background note.");

        var annotation = FindAnnotation(annotationId);
        if (annotation == null) return;

        // Converting to a note clears the tag's relational target; otherwise both are
        // preserved. Role is meaningless on a note and is cleared with it.
        var updated = new TextAnnotation(annotation.Id, newTagId,
            newNoteId == null ? annotation.TargetTagId : null,
            newNoteId == null ? annotation.Role : null,
            annotation.Start, annotation.Length, annotation.BirthSequence,
            newNoteId, newComment);

        // When every content field is unchanged, no command runs and no event fires. The comment
        // is compared ordinally, so "Draft" to "draft" counts as a change.
        if (updated.TagId == annotation.TagId &&
            updated.NoteId == annotation.NoteId &&
            updated.TargetTagId == annotation.TargetTagId &&
            updated.Role == annotation.Role &&
            string.Equals(updated.Comment, annotation.Comment, StringComparison.Ordinal)) return;

        // Replaced by id value. Range and birth sequence are carried over from the existing
        // annotation.
        ExecuteAnnotationCommand(new IdentityReplaceCommand<TextAnnotation>(() => Target.Annotations, annotation.Id.Value, updated), registerUndo);
    }

    /// <summary>
    /// There is no existence check here. With no registerUndo, AnnotationsChanged fires even if the
    /// id was absent.
    /// </summary>
    public void RemoveAnnotation(AnnotationId annotationId, Action<Command>? registerUndo = null)
    {
        ExecuteAnnotationCommand(new IdentityRemoveCommand<TextAnnotation>(() => Target.Annotations, [annotationId.Value]), registerUndo);
    }

    /// <summary>
    /// Works in two phases. First it re-adds any snapshotted annotation whose id appears in
    /// liveAnchors but is not alive, placing it at the anchor's range. Then it snapshots and
    /// removes the ids in diedAnnotationIds that are still alive. Each phase runs at most one
    /// transient command; nothing is registered for undo and AnnotationsChanged is not raised.
    /// </summary>
    public void ReconcileAnnotationDeaths(
        IReadOnlyCollection<AnnotationId> diedAnnotationIds,
        IReadOnlyList<TextAnnotationAnchor> liveAnchors)
    {
        // Revive first so anchor revival events precede any subsequent death events
        // for the same annotation within the same batch.
        List<TextAnnotation>? revived = null;
        foreach (var anchor in liveAnchors)
        {
            var id = anchor.AnnotationId;
            if (FindAnnotation(id) is not null) continue;   // already alive here
            // An anchor whose id was never snapshotted is skipped, so unknown ids cannot create
            // annotations.
            if (!_diedAnnotations.TryGetValue(id, out var snapshot)) continue;

            revived ??= [];
            revived.Add(new TextAnnotation(snapshot.Id, snapshot.TagId, snapshot.TargetTagId, snapshot.Role,
                anchor.Start, anchor.Length, snapshot.BirthSequence, snapshot.NoteId, snapshot.Comment));
        }

        if (revived is not null)
        {
            ExecuteTransient(new IdentityAddCommand<TextAnnotation>(() => Target.Annotations, revived));
            foreach (var annotation in revived)
            {
                // The snapshot is dropped after the add so it cannot be revived twice. The hook
                // runs only after the add command has run.
                _diedAnnotations.Remove(annotation.Id);
                OnAnnotationRevived(annotation.Id);
            }
        }

        // With no deaths reported, the method stops after the revival phase.
        if (diedAnnotationIds.Count == 0) return;

        List<AnnotationId>? stripped = null;
        foreach (var id in diedAnnotationIds)
        {
            var annotation = FindAnnotation(id);
            // Ids no longer in the target are skipped, so reporting the same death twice leaves
            // the first snapshot intact.
            if (annotation is null) continue;
            // The override sees the annotation while it is still in the target, because removal
            // happens only after this loop.
            _diedAnnotations[id] = annotation;
            OnAnnotationDied(annotation);
            stripped ??= [];
            stripped.Add(id);
        }

        if (stripped is not null)
            ExecuteTransient(new IdentityRemoveCommand<TextAnnotation>(() => Target.Annotations,
                stripped.Select(id => id.Value)));
    }

    /// <summary>
    /// True if the producer currently knows this annotation — either it's alive in
    /// the target or it died in the recent past and is awaiting revival.
    /// </summary>
    public bool AnnotationExistsOrPendingRevival(AnnotationId annotationId)
        => FindAnnotation(annotationId) is not null || _diedAnnotations.ContainsKey(annotationId);

    /// <summary>Subclasses override to cascade target-side death into view-level fields.</summary>
    protected virtual void OnAnnotationDied(TextAnnotation annotation) { }
    /// <summary>Subclasses override to restore view-level fields when an annotation revives.</summary>
    protected virtual void OnAnnotationRevived(AnnotationId annotationId) { }

    /// <summary>Drop a died snapshot so spatial undo can no longer revive the annotation.</summary>
    protected void ForgetDiedAnnotation(AnnotationId annotationId) => _diedAnnotations.Remove(annotationId);

    /// <summary>
    /// Read-only view of the snapshots for subclasses; removal goes through ForgetDiedAnnotation.
    /// </summary>
    protected IReadOnlyDictionary<AnnotationId, TextAnnotation> DiedAnnotations => _diedAnnotations;

    /// <summary>
    /// Runs the command's Undo inside a bridge so a failed CommandResult becomes an exception
    /// within the executor. Annotation and display notifications are raised afterwards, and the
    /// method returns true whatever the result.
    /// </summary>
    public bool UndoDocumentAnnotationCommand(Command command)
    {
        _executeTransient(new CommandResultBridgeCommand(command, command.Undo));
        AnnotationsChanged?.Invoke();
        RaiseDisplayChanged();
        return true;
    }

    /// <summary>
    /// Same as UndoDocumentAnnotationCommand but replays Execute.
    /// </summary>
    public bool RedoDocumentAnnotationCommand(Command command)
    {
        _executeTransient(new CommandResultBridgeCommand(command, command.Execute));
        AnnotationsChanged?.Invoke();
        RaiseDisplayChanged();
        return true;
    }

    /// <summary>
    /// Rewrites EditorText only when the target text differs ordinally from the last one seen.
    /// IsRefreshing is reset in finally even if a change handler throws. Format stripping, the
    /// subclass hook and AnnotationsChanged run on every call.
    /// </summary>
    public virtual void RefreshFromDomain()
    {
        if (!string.Equals(_lastSeenTargetText, Target.Text, StringComparison.Ordinal))
        {
            IsRefreshing = true;
            try
            {
                EditorText = Target.Text;
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        // Recorded even when the text was unchanged, keeping the next comparison current.
        _lastSeenTargetText = Target.Text;
        StripDisallowedFormats();
        OnRefreshedFromDomain();
        AnnotationsChanged?.Invoke();
    }

    /// <summary>Lets derived view models refresh state that depends on target collections.</summary>
    protected virtual void OnRefreshedFromDomain()
    {
    }

    protected void RaiseAnnotationsChanged() => AnnotationsChanged?.Invoke();

    /// <summary>
    /// Raises no events; callers choose which notifications follow.
    /// </summary>
    protected void ExecuteTransient(Command command)
    {
        _executeTransient(command);
    }

    /// <summary>
    /// A linear scan that returns the first annotation with the id, or null.
    /// </summary>
    protected TextAnnotation? FindAnnotation(AnnotationId annotationId)
    {
        return Target.Annotations.Items.FirstOrDefault(annotation => annotation.Id == annotationId);
    }

    private void ReplaceRole(TextAnnotation annotation, ThreadRole? role, Action<Command>? registerUndo = null)
    {
        ExecuteAnnotationCommand(new IdentityReplaceCommand<TextAnnotation>(() => Target.Annotations, annotation.Id.Value, new TextAnnotation(annotation.Id, annotation.TagId, annotation.TargetTagId, role, annotation.Start, annotation.Length, annotation.BirthSequence, annotation.NoteId, annotation.Comment)), registerUndo);
    }

    /// <summary>
    /// Without a callback, AnnotationsChanged fires even when the command did nothing. With one,
    /// both the callback and the event require Executed.
    /// </summary>
    protected void ExecuteAnnotationCommand(Command command, Action<Command>? registerUndo = null)
    {
        if (registerUndo == null)
        {
            _executeTransient(command);
            AnnotationsChanged?.Invoke();
            return;
        }

        _executeTransient(command);
        if (!command.Executed) return;
        
        registerUndo(command);
        AnnotationsChanged?.Invoke();
    }
    
    
    private bool CanFormat => Capabilities.Formatting;
    private bool CanUseLists => Capabilities.Lists;

    /// <summary>List kinds need list capability; every other kind needs formatting capability.</summary>
    private bool IsAxisAllowed(FormatKind kind)
        => FormatKinds.IsList(kind) ? CanUseLists : CanFormat;

    /// <summary>
    /// Drops formatting on axes this field does not allow. Runs off every text refresh,
    /// so it must not execute a command unless there is something to strip.
    /// </summary>
    public void StripDisallowedFormats()
    {
        var spans = Target.Formats.Items;
        // Checking first avoids running a command on every refresh when all spans are allowed.
        if (spans.Count == 0 || spans.All(span => IsAxisAllowed(span.Kind))) return;

        // The allowed runs are re-set through SetFormats, whose diff removes only spans on
        // disallowed axes. No undo callback is passed.
        var kept = LiveFormatRuns().Where(run => IsAxisAllowed(run.Kind)).ToList();
        SetFormats(kept, null);
    }

    /// <summary>
    /// Revives died format spans whose anchors are live again and snapshots newly died
    /// ones so they can be revived later. Executes transiently.
    /// </summary>
    public void ReconcileFormatDeaths(
        IReadOnlyCollection<FormatSpanId> diedFormatIds,
        IReadOnlyList<FormatSpanAnchor> liveAnchors)
    {
        // Unlike the annotation version, no subclass hooks are called when a span dies or revives.
        List<FormatSpan>? revived = null;
        foreach (var anchor in liveAnchors)
        {
            if (FindFormat(anchor.Id) is not null) continue;   // already alive here
            if (!_diedFormats.TryGetValue(anchor.Id, out var snapshot)) continue;

            revived ??= [];
            // ColorHex is a layering attribute, not a spatial one, so the snapshot
            // carries it back to the revived span alongside the spatial data.
            revived.Add(new FormatSpan(snapshot.Id, snapshot.Kind, anchor.Start,
                anchor.Length, snapshot.IndentLevel, snapshot.ColorHex,
                snapshot.BirthSequence));
        }

        if (revived is not null)
        {
            ExecuteTransient(new IdentityAddCommand<FormatSpan>(() => Target.Formats, revived));
            foreach (var format in revived)
                _diedFormats.Remove(format.Id);
        }

        if (diedFormatIds.Count == 0) return;

        List<FormatSpanId>? removed = null;
        foreach (var id in diedFormatIds)
        {
            var format = FindFormat(id);
            if (format is null) continue;
            _diedFormats[id] = format;
            removed ??= [];
            removed.Add(id);
        }

        if (removed is not null)
            ExecuteTransient(new IdentityRemoveCommand<FormatSpan>(() => Target.Formats,
                removed.Select(id => id.Value)));
    }

    /// <summary>
    /// True if the producer currently knows this format span — alive in the target
    /// or recently died awaiting revival. The rich-text mirror of
    /// <see cref="AnnotationExistsOrPendingRevival"/>.
    /// </summary>
    public bool FormatExistsOrPendingRevival(FormatSpanId formatId)
        => FindFormat(formatId) is not null || _diedFormats.ContainsKey(formatId);

    public void ToggleInlineFormat(FormatKind kind, int start, int length, Action<Command>? registerUndo = null)
    {
        // Inline formatting needs a positive length; zero or negative is a no-op. The range end is
        // exclusive, so start 4 and length 3 cover positions 4 to 7.
        if (!CanFormat || length <= 0) return;
        var targetRuns = FormatRangeMath.ToggleInline(LiveFormatRuns(), kind, start, start + length);
        SetFormats(targetRuns, registerUndo);
    }

    public void SetInlineColor(FormatKind kind, int start, int length, string? colorHex, Action<Command>? registerUndo = null)
    {
        if (!CanFormat || length <= 0) return;
        var targetRuns = FormatRangeMath.SetInlineColor(LiveFormatRuns(), kind, start, start + length, colorHex);
        SetFormats(targetRuns, registerUndo);
    }

    public void SetParagraphFormat(FormatKind? kind, int start, int length, Action<Command>? registerUndo = null)
    {
        if (!CanFormat) return;
        // Paragraph-level changes also receive Target.Text. Length is not checked here, so a
        // zero-length range is passed on to FormatRangeMath, and a null kind is passed through
        // unchanged.
        var targetRuns = FormatRangeMath.SetParagraph(LiveFormatRuns(), Target.Text, kind, start, start + length);
        SetFormats(targetRuns, registerUndo);
    }

    public void SetList(FormatKind? kind, int start, int length, Action<Command>? registerUndo = null)
    {
        if (!CanUseLists) return;
        var targetRuns = FormatRangeMath.SetList(LiveFormatRuns(), Target.Text, kind, start, start + length);
        SetFormats(targetRuns, registerUndo);
    }

    public void SetAlignment(FormatKind? kind, int start, int length, Action<Command>? registerUndo = null)
    {
        if (!CanFormat) return;
        var targetRuns = FormatRangeMath.SetAlignment(LiveFormatRuns(), Target.Text, kind, start, start + length);
        SetFormats(targetRuns, registerUndo);
    }

    public void AdjustListIndent(int start, int length, int delta, Action<Command>? registerUndo = null)
    {
        // A zero delta is a no-op before any range math.
        if (!CanUseLists || delta == 0) return;
        var targetRuns = FormatRangeMath.Reindent(LiveFormatRuns(), Target.Text, start, start + length, delta);
        SetFormats(targetRuns, registerUndo);
    }

    /// <summary>
    /// Continues a list onto the next paragraph, carrying the list kind and indent level.
    /// Only list kinds are continued.
    /// </summary>
    public void ContinueListParagraph(FormatKind listKind, int indentLevel, int start, int length, Action<Command>? registerUndo = null)
    {
        // Non-list kinds are ignored, as is any call when lists are not allowed.
        if (!CanUseLists || !FormatKinds.IsList(listKind)) return;
        var targetRuns = FormatRangeMath.SetList(LiveFormatRuns(), Target.Text, listKind, start, start + length, indentLevel);
        SetFormats(targetRuns, registerUndo);
    }

    /// <summary>
    /// Applies a set of format runs on top of the live ones as a single command.
    /// Runs on an axis this field does not allow are dropped first.
    /// </summary>
    public void ApplyFormatRuns(IReadOnlyList<FormatRun> runs, Action<Command>? registerUndo = null)
    {
        // Filtered runs are appended to the live ones unmerged. SetFormats then normalizes them
        // against the text before diffing.
        if (runs.Count == 0) return;
        var allowed = runs.Where(run => IsAxisAllowed(run.Kind)).ToList();
        if (allowed.Count == 0) return;

        var targetRuns = LiveFormatRuns().Concat(allowed).ToList();
        SetFormats(targetRuns, registerUndo);
    }

    /// <summary>
    /// A fresh conversion from the target's spans on each call.
    /// </summary>
    private IReadOnlyList<FormatRun> LiveFormatRuns()
    {
        return FormatSpanConverter.ToRuns(Target.Formats.Items);
    }

    /// <summary>
    /// Normalizes the desired runs, then pairs each live span with one equal run. Unpaired spans
    /// are removed and leftover runs become new spans with fresh birth sequences. Example: live
    /// bold 0..5, desired bold 0..5 plus italic 2..4 gives no removal and one addition. Unchanged
    /// spans keep their id and birth sequence.
    /// </summary>
    private void SetFormats(IReadOnlyList<FormatRun> targetRuns, Action<Command>? registerUndo)
    {
        var normalized = FormatRangeMath.Normalize(targetRuns, Target.Text).ToList();
        var removedIds = new List<FormatSpanId>();
        foreach (var span in Target.Formats.Items)
        {
            // RemoveAt consumes the matched run, so duplicates pair one to one.
            var matchIndex = normalized.FindIndex(run => RunMatchesSpan(run, span));
            if (matchIndex >= 0)
                normalized.RemoveAt(matchIndex);
            else
                removedIds.Add(span.Id);
        }

        // NextBirthSequence is drawn once per added span, in list order.
        var added = FormatSpanConverter.ToSpans(normalized)
            .Select(span => span.WithBirthSequence(Target.NextBirthSequence()))
            .ToList();

        if (removedIds.Count == 0 && added.Count == 0) return;

        // Removals first, then additions.
        var children = new List<Command>();
        if (removedIds.Count > 0)
            children.Add(new IdentityRemoveCommand<FormatSpan>(() => Target.Formats,
                removedIds.Select(id => id.Value)));
        if (added.Count > 0)
            children.Add(new IdentityAddCommand<FormatSpan>(() => Target.Formats, added));

        // A single child runs directly. Two are wrapped in a BatchCommand so the callback receives
        // one command for the whole change.
        ExecuteFormatCommand(children.Count == 1 ? children[0] : new BatchCommand(children), registerUndo);
    }

    /// <summary>
    /// All five fields must match, including ColorHex by string value, or the span is replaced.
    /// </summary>
    private static bool RunMatchesSpan(FormatRun run, FormatSpan span)
        => run.Kind == span.Kind &&
           run.Start == span.Start &&
           run.Length == span.Length &&
           run.IndentLevel == span.IndentLevel &&
           run.ColorHex == span.ColorHex;

    /// <summary>
    /// Same rules as ExecuteAnnotationCommand, but it raises FormatsChanged and display
    /// notifications instead.
    /// </summary>
    private void ExecuteFormatCommand(Command command, Action<Command>? registerUndo)
    {
        if (registerUndo == null)
        {
            ExecuteTransient(command);
            RaiseFormatsChanged();
            return;
        }

        ExecuteTransient(command);
        if (!command.Executed) return;

        registerUndo(command);
        RaiseFormatsChanged();
    }

    private void RaiseFormatsChanged()
    {
        FormatsChanged?.Invoke();
        RaiseDisplayChanged();
    }

    /// <summary>
    /// Both are raised together because both are computed on read.
    /// </summary>
    private void RaiseDisplayChanged()
    {
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(DisplayRuns));
    }

    private FormatSpan? FindFormat(FormatSpanId formatId)
    {
        return Target.Formats.Items.FirstOrDefault(format => format.Id == formatId);
    }

    /// <summary>
    /// Generated hook for EditorText changes; it keeps display bindings in step with the text.
    /// </summary>
    partial void OnEditorTextChanged(string value)
    {
        RaiseDisplayChanged();
    }

    /// <summary>
    /// Wraps another command's Undo or Execute delegate so it can run through the executor. Success
    /// returns quietly, an InvariantError throws ChildCommandInvariantFailException, and any other
    /// failure throws ChildCommandSoftFailException. HasWork is always true. The shadow command's
    /// delegate returns Ok without running the replayed command, and DoUndo does nothing.
    /// </summary>
    protected sealed class CommandResultBridgeCommand : Command
    {
        private readonly Command _replayedCommand;
        private readonly Func<CommandResult> _run;

        public CommandResultBridgeCommand(Command replayedCommand, Func<CommandResult> run)
        {
            _replayedCommand = replayedCommand;
            _run = run;
        }

        protected override bool HasWork() => true;

        protected override Command CreateShadowCommand() => new CommandResultBridgeCommand(_replayedCommand, () => CommandResult.Ok());

        protected override void DoExecute()
        {
            var result = _run();
            if (result.Success) return;
            // A failed result with a null Error falls through to the soft-fail exception.
            if (result.Error?.Type == CommandErrorType.InvariantError)
                throw new ChildCommandInvariantFailException(result);
            throw new ChildCommandSoftFailException(result);
        }

        protected override void DoUndo()
        {
        }
    }
}
