using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit.Document;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AvaloniaUI.Formatting;
using Elvoro.AvaloniaUI.Text.Colorizers;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Text.Editor;

/// <summary>
/// The authoring prose editor: a <see cref="ProseEditor"/> that applies formatting and
/// annotations to its selection through the attached view model, each change recorded as one
/// step of the editor's own undo history. It reports the caret's format state for the
/// formatting toolbar (<see cref="FormatStateChanged"/>) and turns the editor gestures
/// (<see cref="EditorGestures"/>) into formatting and the annotate and comment requests its host
/// answers.
/// </summary>
public partial class TextEditor : ProseEditor
{
    private SpellCheckColorizer? _spellCheckColorizer;

    public TextEditor()
    {
        CaretMoved += (_, _) => FormatStateChanged?.Invoke();
        SelectionChanged += (_, _) => FormatStateChanged?.Invoke();
        _prose.AddHandler(KeyDownEvent, OnProseKeyDown, RoutingStrategies.Tunnel);
        _prose.AddHandler(DoubleTappedEvent, OnProseDoubleTapped, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>The caret's format state may have changed (caret, selection or formats moved).</summary>
    public event Action? FormatStateChanged;

    /// <summary>The writer asked to link the selection to a tag or note (the Link gesture).</summary>
    public event Action? AnnotateRequested;

    /// <summary>The writer asked to comment on the selection: start and length.</summary>
    public event Action<int, int>? CommentRequested;

    /// <summary>The writer asked to edit the annotation under the caret (double-click on it).</summary>
    public event Action<AnnotationId>? EditAnnotationContentRequested;

    protected override void OnAnnotationsChanged()
    {
        base.OnAnnotationsChanged();
        FormatStateChanged?.Invoke();
    }

    // ---------- spelling ----------

    /// <summary>Underlines misspelt words with the view model's spell checker while the settings enable spelling.</summary>
    protected override void OnAuthoringLayerAttached(ProseEditorViewModel viewModel)
    {
        if (viewModel is not TextEditorViewModel { SpellChecker: { } spellChecker })
            return;

        _spellCheckColorizer = new SpellCheckColorizer(spellChecker, () => Document, () => viewModel.Settings.Current.SpellCheckEnabled);
        AddLineTransformer(_spellCheckColorizer);
        viewModel.Settings.Changed += OnSpellingSettingsChanged;
    }

    protected override void OnAuthoringLayerDetaching(ProseEditorViewModel viewModel)
    {
        if (_spellCheckColorizer is null)
            return;

        viewModel.Settings.Changed -= OnSpellingSettingsChanged;
        _prose.TextArea.TextView.LineTransformers.Remove(_spellCheckColorizer);
        _spellCheckColorizer = null;
    }

    /// <summary>Spelling turned on or off, or the personal dictionary changed: the cached lines are checked again.</summary>
    private void OnSpellingSettingsChanged(UserSettings settings)
    {
        _spellCheckColorizer?.InvalidateCache();
        RedrawProse();
    }

    // ---------- formatting ----------

    /// <summary>Toggles an inline format over the selection.</summary>
    public void ToggleInlineFormat(FormatKind kind) =>
        WithCommit(() => ViewModel?.ToggleInlineFormat(kind, SelectionStart, SelectionLength, RegisterDocumentAnnotationUndo));

    /// <summary>Sets (or, with a null hex, removes) the selection's text colour or highlight.</summary>
    public void SetInlineColor(FormatKind kind, string? colorHex) =>
        WithCommit(() => ViewModel?.SetInlineColor(kind, SelectionStart, SelectionLength, colorHex, RegisterDocumentAnnotationUndo));

    /// <summary>Sets the paragraph style of the selected paragraphs; null is plain body text.</summary>
    public void SetParagraphFormat(FormatKind? kind) =>
        WithCommit(() => ViewModel?.SetParagraphFormat(kind, SelectionStart, SelectionLength, RegisterDocumentAnnotationUndo));

    /// <summary>Makes the selected paragraphs a bulleted or numbered list; null removes the list.</summary>
    public void SetList(FormatKind? kind) =>
        WithCommit(() => ViewModel?.SetList(kind, SelectionStart, SelectionLength, RegisterDocumentAnnotationUndo));

    /// <summary>Aligns the selected paragraphs; null returns them to the default alignment.</summary>
    public void SetAlignment(FormatKind? kind) =>
        WithCommit(() => ViewModel?.SetAlignment(kind, SelectionStart, SelectionLength, RegisterDocumentAnnotationUndo));

    /// <summary>
    /// The colour of <paramref name="kind"/> (text colour or highlight) at the caret or over the
    /// selection, or null when there is none.
    /// </summary>
    public string? CurrentInlineColor(FormatKind kind)
    {
        var (start, end) = CurrentRange();
        return CurrentFormatRuns()
            .Where(run => run.Kind == kind && Covers(run, start, end))
            .Select(run => run.ColorHex)
            .FirstOrDefault(hex => hex is not null);
    }

    /// <summary>What the caret holds: inline formats over the selection and the caret paragraph's styles.</summary>
    public FormatState CurrentFormatState()
    {
        var (start, end) = CurrentRange();
        var runs = CurrentFormatRuns();
        var inline = runs
            .Where(run => FormatKinds.IsInline(run.Kind) && Covers(run, start, end))
            .Select(run => run.Kind)
            .ToHashSet();
        var paragraph = runs.Where(run => FormatKinds.IsParagraph(run.Kind) && TouchesCaretParagraph(run)).ToList();
        var list = paragraph.FirstOrDefault(run => FormatKinds.IsList(run.Kind));
        var hasList = FormatKinds.IsList(list.Kind) && list.Length > 0;
        FormatKind? style = paragraph
            .Where(run => !FormatKinds.IsList(run.Kind) && !FormatKinds.IsAlignment(run.Kind))
            .Select(run => (FormatKind?)run.Kind)
            .FirstOrDefault();
        FormatKind? alignment = paragraph
            .Where(run => FormatKinds.IsAlignment(run.Kind))
            .Select(run => (FormatKind?)run.Kind)
            .FirstOrDefault();
        return new FormatState(
            inline,
            style,
            hasList ? list.Kind : null,
            hasList ? list.IndentLevel : 0,
            alignment);
    }

    /// <summary>
    /// Freezes the selection a colour will be applied to, before a colour dialog takes focus away;
    /// null when nothing is selected.
    /// </summary>
    public InlineColorCapture? CaptureInlineColorSelection(FormatKind kind)
    {
        if (ViewModel is null || SelectionLength <= 0)
            return null;
        return new InlineColorCapture(kind, SelectionStart, SelectionLength, CaptureDeferredEditScope(), Document.Version);
    }

    /// <summary>
    /// Applies a colour to a captured selection, refusing when the document or the view model has
    /// changed since the capture (the offsets would no longer point at the same text).
    /// </summary>
    public bool TryApplyCapturedInlineColor(InlineColorCapture capture, string? colorHex)
    {
        ArgumentNullException.ThrowIfNull(capture);
        if (capture.ScopeBox is not DeferredEditScope scope
            || DeferredEditScopeChanged(scope)
            || Document.Version is not { } version
            || capture.Version is null
            || !version.BelongsToSameDocumentAs(capture.Version)
            || version.CompareAge(capture.Version) != 0)
        {
            return false;
        }

        WithCommit(() => ViewModel?.SetInlineColor(capture.Kind, capture.Start, capture.Length, colorHex, RegisterDocumentAnnotationUndo));
        return true;
    }

    // ---------- annotations ----------

    /// <summary>Links the selection to a tag.</summary>
    public void AnnotateSelection(TagId tagId)
    {
        if (SelectionLength <= 0)
            return;
        var (start, length) = (SelectionStart, SelectionLength);
        WithCommit(() => ViewModel?.AddAnnotation(tagId, start, length, RegisterDocumentAnnotationUndo));
    }

    /// <summary>Links a span to a tag with a comment.</summary>
    public void CreateAnnotationWithComment(TagId tagId, int start, int length, string comment) =>
        WithCommit(() => ViewModel?.AddAnnotation(tagId, start, length, RegisterDocumentAnnotationUndo, comment ?? string.Empty));

    /// <summary>Links a span to a background note with a comment.</summary>
    public void CreateNoteAnnotationWithComment(BackgroundNoteId noteId, int start, int length, string comment) =>
        WithCommit(() => ViewModel?.AddNoteAnnotation(noteId, start, length, RegisterDocumentAnnotationUndo, comment ?? string.Empty));

    /// <summary>The annotation to edit, or null when it no longer exists.</summary>
    public TextAnnotation? FindAnnotationForEdit(AnnotationId annotationId) =>
        ViewModel?.Annotations.FirstOrDefault(annotation => annotation.Id == annotationId);

    /// <summary>Removes an annotation (its text stays).</summary>
    public void RemoveAnnotationById(AnnotationId annotationId) =>
        WithCommit(() => ViewModel?.RemoveAnnotation(annotationId, RegisterDocumentAnnotationUndo));

    /// <summary>Retargets an annotation to a tag or a note and sets its comment.</summary>
    public void CommitAnnotationContentEdit(AnnotationId annotationId, TagId? tagId, BackgroundNoteId? noteId, string comment) =>
        WithCommit(() => ViewModel?.EditAnnotationContent(annotationId, tagId, noteId, comment ?? string.Empty, RegisterDocumentAnnotationUndo));

    // ---------- gestures ----------

    private void OnProseKeyDown(object? sender, KeyEventArgs e)
    {
        if (IsReadOnly || SettingsService?.Current is not { } settings)
            return;

        var gestures = new EditorGestures(settings);
        if (gestures.Bold.Matches(e))
            ToggleInlineFormat(FormatKind.Bold);
        else if (gestures.Italic.Matches(e))
            ToggleInlineFormat(FormatKind.Italic);
        else if (gestures.Underline.Matches(e))
            ToggleInlineFormat(FormatKind.Underline);
        else if (gestures.Strikethrough.Matches(e))
            ToggleInlineFormat(FormatKind.Strikethrough);
        else if (gestures.Link.Matches(e) && SelectionLength > 0)
            AnnotateRequested?.Invoke();
        else if (gestures.AddComment.Matches(e) && SelectionLength > 0)
            CommentRequested?.Invoke(SelectionStart, SelectionLength);
        else
            return;

        e.Handled = true;
    }

    private void OnProseDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (IsReadOnly || ViewModel is null)
            return;

        var caret = CaretOffset;
        var annotation = ViewModel.Annotations.FirstOrDefault(candidate =>
            TryGetSpan(candidate.Id.Value) is { } live && live.Start <= caret && caret <= live.End && live.End > live.Start);
        if (annotation is null)
            return;

        e.Handled = true;
        EditAnnotationContentRequested?.Invoke(annotation.Id);
    }

    // ---------- helpers ----------

    private (int Start, int End) CurrentRange() =>
        SelectionLength > 0 ? (SelectionStart, SelectionStart + SelectionLength) : (CaretOffset, CaretOffset);

    /// <summary>
    /// A run covers a selection when it spans all of it; at a bare caret the run must hold the
    /// character just before the caret (the formatting typing continues).
    /// </summary>
    private static bool Covers(FormatRun run, int start, int end) =>
        start == end
            ? run.Start < start && start <= run.End || run.Start == start && start == 0 && run.Length > 0
            : run.Start <= start && run.End >= end;

    private bool TouchesCaretParagraph(FormatRun run)
    {
        var caret = CaretOffset;
        var line = Document.GetLineByOffset(Math.Clamp(caret, 0, Document.TextLength));
        return run.Start <= line.EndOffset && run.End >= line.Offset;
    }
}

/// <summary>A selection frozen for a colour applied later (<see cref="TextEditor.TryApplyCapturedInlineColor"/>).</summary>
public sealed class InlineColorCapture
{
    internal InlineColorCapture(FormatKind kind, int start, int length, object scope, ITextSourceVersion? version)
    {
        Kind = kind;
        Start = start;
        Length = length;
        ScopeBox = scope;
        Version = version;
    }

    public FormatKind Kind { get; }

    public int Start { get; }

    public int Length { get; }

    internal object ScopeBox { get; }

    internal ITextSourceVersion? Version { get; }
}
