/*
 * Hosts an AvaloniaEdit text editor inside a grid and keeps three things in step: its buffer, the
 * attached prose view model, and a span document that holds annotation, inline-format,
 * paragraph-format and optional comment tracks. When a view model attaches, the buffer is loaded
 * from the target's text. The span document then registers one reader per track, and each reader
 * clamps domain spans to the buffer. Colorizers, a background renderer and a list-marker generator
 * pull the live spans back through delegates on every redraw. Each edit is copied into the view
 * model's editor text at once. The full commit of text, anchors and dead ids runs on lost focus,
 * on an idle tick, on detach, before undo replays, or through a registered live-edit commit.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Text.Colorizers;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using TextViewPosition = AvaloniaEdit.TextViewPosition;
using TextVisualLineLayout = Elvoro.AvaloniaUI.Text.Rendering.ParagraphLineLayout;

namespace Elvoro.AvaloniaUI.Text.Editor;

/// <summary>Reusable AvaloniaEdit surface for annotated prose editing.</summary>
public class ProseEditor : TextRenderer
{
    /// <summary>
    /// These fallbacks are the colors in effect until RefreshAnnotationColors runs on attach, and
    /// the values it falls back to when the theme has no matching resource.
    /// </summary>
    private static readonly Color FallbackLinkColor = Color.FromRgb(126, 147, 166);
    private static readonly Color FallbackNoteColor = Color.FromRgb(176, 138, 90);
    /// <summary>
    /// The comment track reader and id check are kept here because every view model attach builds a
    /// fresh span document, and that document must register the track again.
    /// </summary>
    private SpanTrackBinding? _commentTrackBinding;
    private protected Color _linkColor = FallbackLinkColor;
    private protected Color _noteColor = FallbackNoteColor;

    /// <summary>
    /// Snapshot of the bound view model and document, compared by reference in
    /// DeferredEditScopeChanged to tell whether a later edit still targets the same binding.
    /// </summary>
    private protected readonly record struct DeferredEditScope(
        ProseEditorViewModel? ViewModel,
        TextDocument Document);

    internal Color LinkColorForTests => _linkColor;
    internal Color NoteColorForTests => _noteColor;

    /// <summary>
    /// Re-resolves both annotation colors from the current theme and redraws.
    /// CurrentAnnotationSpans reads these fields, so the colorizer paints with the new values on
    /// the next pass. It runs on attach and on each app theme change.
    /// </summary>
    private protected void RefreshAnnotationColors()
    {
        _linkColor = ThemeResources.ResolveColor("TextAnnotationLinkColor", FallbackLinkColor);
        _noteColor = ThemeResources.ResolveColor("TextAnnotationNoteColor", FallbackNoteColor);
        _prose.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Toggling this only triggers a redraw; while it is false, CurrentAnnotationSpans hands the
    /// colorizer no spans, so the highlights disappear while the span tracks stay untouched.
    /// </summary>
    public static readonly StyledProperty<bool> ShowAnnotationsProperty =
        AvaloniaProperty.Register<ProseEditor, bool>(nameof(ShowAnnotations), defaultValue: true);

    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<ProseEditor, bool>(nameof(IsReadOnly));

    public static readonly StyledProperty<double> ProseFontSizeProperty =
        AvaloniaProperty.Register<ProseEditor, double>(nameof(ProseFontSize), 14d);

    /// <summary>
    /// Class handlers forward each property change straight to the inner editor; a font size value
    /// that is not a double keeps the editor's current size.
    /// </summary>
    static ProseEditor()
    {
        ShowAnnotationsProperty.Changed.AddClassHandler<ProseEditor>((editor, _) => editor._prose.TextArea.TextView.Redraw());
        IsReadOnlyProperty.Changed.AddClassHandler<ProseEditor>((editor, args) =>
            editor._prose.IsReadOnly = args.NewValue is true);
        ProseFontSizeProperty.Changed.AddClassHandler<ProseEditor>((editor, args) =>
            editor._prose.FontSize = args.NewValue is double size ? size : editor._prose.FontSize);
    }

    private protected readonly AvaloniaEdit.TextEditor _prose;
    private protected readonly Grid _editorRoot;
    /// <summary>
    /// Span document over the current buffer; it is null while no view model is attached, and it is
    /// detached and replaced on every attach.
    /// </summary>
    private protected SpanDocument? _spanDocument;
    private static readonly TimeSpan IdleCommitDebounce = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Poked on each buffer change while the control sits in a top level, with OnIdleCommitTick as
    /// its callback and the three-second interval above as its debounce.
    /// </summary>
    private readonly IdleCommitScheduler _idleCommitScheduler;
    private static readonly TimeSpan ManuscriptScrollbarHideDelay = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// The document whose Changed event feeds the playback flag; it is kept so the handler can be
    /// removed when the document is replaced or the view model detaches.
    /// </summary>
    private TextDocument? _playbackTrackedDocument;
    /// <summary>
    /// Overwritten on every document change, so it describes only the most recent change.
    /// </summary>
    private bool _lastChangeWasUndoRedoPlayback;
    /// <summary>
    /// Holds the theme-change subscription made on attach; UnsubscribeAll on detach removes it, so
    /// repeated attach and detach do not stack handlers.
    /// </summary>
    private readonly SubscriptionBag _subs = new();
    /// <summary>
    /// At most one registration exists at a time; it is disposed on detach or when the registry is
    /// replaced.
    /// </summary>
    private IDisposable? _liveEditCommitRegistration;
    private ILiveEditCommitRegistry? _liveEditCommitRegistry;

    public ProseEditor()
    {
        // Word wrap with horizontal scrolling disabled keeps every line within the viewport width,
        // and the right padding reserves 18 units beside the text.
        _prose = new AvaloniaEdit.TextEditor
        {
            FontSize = 14,
            WordWrap = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 0, 18, 0)
        };
        // The style applies to every scroll bar inside the inner editor: each one auto-hides after
        // the 1.5-second delay.
        _prose.Styles.Add(new Style(x => x.OfType<ScrollBar>())
        {
            Setters =
            {
                new Setter(ScrollBar.AllowAutoHideProperty, true),
                new Setter(ScrollBar.HideDelayProperty, ManuscriptScrollbarHideDelay),
            },
        });
        // Text drag and drop is turned off and selection corners are drawn square.
        _prose.Options.EnableTextDragDrop = false;
        _prose.TextArea.SelectionCornerRadius = 0;
        // Paragraph spacing (TextRenderMetrics.ParagraphSpacing) and the per-paragraph alignment and
        // first-line indent of ResolveVisualLineLayout need editor hooks the AvaloniaEdit package does
        // not offer, so the editor lays paragraphs out flush left with no extra spacing.

        _editorRoot = new Grid();
        _editorRoot.Children.Add(_prose);
        Child = _editorRoot;

        _idleCommitScheduler = new IdleCommitScheduler(OnIdleCommitTick, IdleCommitDebounce);
        // Each renderer gets a delegate rather than a list, so every redraw reads the spans as
        // they stand at that moment.
        _prose.TextArea.TextView.LineTransformers.Add(new TextAnnotationColorizer(CurrentAnnotationSpans));
        _prose.TextArea.TextView.LineTransformers.Add(new FormatColorizer(CurrentFormatRuns));
        _prose.TextArea.TextView.BackgroundRenderers.Add(new HighlightBackgroundRenderer(CurrentFormatRuns));
        _prose.TextArea.TextView.ElementGenerators.Add(new ListMarkerGenerator(CurrentFormatRuns));
        // Layout refreshes of the text view are relayed to listeners of ProseLayoutRefreshed.
        _prose.TextArea.TextView.VisualLinesChanged += (_, _) => ProseLayoutRefreshed?.Invoke(this, EventArgs.Empty);
        // This handler is unhooked around programmatic loads so that reloading text does not echo
        // back into the view model.
        _prose.TextChanged += OnProseChanged;
        // Bubble routing lets focus loss from the inner editor's parts reach the handler, which
        // commits by default.
        _prose.AddHandler(InputElement.LostFocusEvent, (_, _) => OnProseLostFocus(), RoutingStrategies.Bubble);
        // The attach order is: register the live commit, run the subclass hook, then resolve
        // colors before subscribing to theme changes, so the first paint already uses themed
        // colors.
        AttachedToVisualTree += (_, _) =>
        {
            RegisterLiveEditCommit();
            OnProseAttachedToTree();
            RefreshAnnotationColors();
            _subs.Add(
                () => ThemeEvents.AppThemeChanged += RefreshAnnotationColors,
                () => ThemeEvents.AppThemeChanged -= RefreshAnnotationColors);
        };
        // Detach commits first, while the view model and span document are still reachable, then
        // runs the hook and drops the live-edit registration and the theme subscription.
        DetachedFromVisualTree += (_, _) =>
        {
            Commit();
            OnProseDetachedFromTree();
            _liveEditCommitRegistration?.Dispose();
            _liveEditCommitRegistration = null;
            _subs.UnsubscribeAll();
        };
    }

    public int CaretOffset { get => _prose.CaretOffset; set => _prose.CaretOffset = value; }
    public string Text => _prose.Text;
    public int TextLength => _prose.Document.TextLength;
    public int SelectionStart => _prose.SelectionStart;
    public int SelectionLength => _prose.SelectionLength;
    public string SelectedText => _prose.SelectedText;
    public void ClearSelection() => _prose.TextArea.ClearSelection();
    public double VerticalScrollOffset => _prose.VerticalOffset;
    public void ScrollToVerticalOffset(double offset) => _prose.ScrollToVerticalOffset(offset);
    /// <summary>
    /// Converts the offset to a line and column before scrolling, so the offset must lie within the
    /// current document.
    /// </summary>
    public void ScrollToOffset(int offset)
    {
        var location = _prose.Document.GetLocation(offset);
        _prose.ScrollTo(location.Line, location.Column);
    }

    public void ScrollCaretToViewportFraction(double viewportFraction)
    {
        // With no document, or a viewport of zero height before layout, nothing happens.
        if (_prose.Document is null)
            return;

        var viewport = _prose.ViewportHeight;
        if (viewport <= 0)
            return;

        var caretPosition = _prose.TextArea.Caret.Position;
        // A minimum scroll fraction of 0 scrolls on any difference, so the caret line lands exactly
        // at the fraction.
        _prose.ScrollTo(caretPosition.Line, caretPosition.Column, VisualYPosition.LineMiddle, viewport * viewportFraction, 0);
    }

    /// <summary>Redraws the prose view.</summary>
    public void RedrawProse()
    {
        // The counter lets tests check how often a redraw was requested.
        _prose.TextArea.TextView.Redraw();
        RedrawCountForTests++;
    }

    internal int RedrawCountForTests { get; private set; }

    /// <summary>
    /// Translates the point from this control into the inner editor's coordinates, then hit-tests
    /// it. Returns null when the translation fails or the point hits no text position.
    /// </summary>
    public int? OffsetFromPoint(Point point)
    {
        if (this.TranslatePoint(point, _prose) is not { } pointInProse)
            return null;

        return OffsetAt(pointInProse);
    }

    /// <summary>
    /// The reverse of OffsetFromPoint: TextRenderMetrics gives the point in text-view coordinates,
    /// which is then translated back into this control's coordinates.
    /// </summary>
    public Point? PointFromOffset(int offset)
    {
        if (TextRenderMetrics.OffsetScreenPoint(_prose.TextArea.TextView, offset) is not { } local)
            return null;

        return _prose.TranslatePoint(local, this);
    }

    public event EventHandler? ProseLayoutRefreshed;

    /// <summary>
    /// Expects a point already in the inner editor's coordinates and maps the hit position's line
    /// and column to a document offset.
    /// </summary>
    private protected int? OffsetAt(Point point)
    {
        if (_prose.GetPositionFromPoint(point) is not { } position)
            return null;

        return _prose.Document.GetOffset(position.Location);
    }

    /// <summary>
    /// Writes straight to the inner editor and bypasses ProseFontSizeProperty, so ProseFontSize
    /// does not reflect a size set here.
    /// </summary>
    public void ApplyProseTypography(double fontSize, FontFamily fontFamily, IBrush foreground, double lineHeightFactor)
    {
        _prose.FontSize = fontSize;
        _prose.FontFamily = fontFamily;
        _prose.Foreground = foreground;
        _prose.Options.LineHeightFactor = lineHeightFactor;
    }

    /// <summary>
    /// Throws when no view model is attached, so callers must check for a view model before reading
    /// it.
    /// </summary>
    private protected Elvoro.AppDomain.Settings.ISettingsService Settings =>
        ViewModel?.Settings ?? throw new InvalidOperationException("Text editor view model is not attached.");

    public bool ShowAnnotations
    {
        get => GetValue(ShowAnnotationsProperty);
        set => SetValue(ShowAnnotationsProperty, value);
    }

    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public double ProseFontSize
    {
        get => GetValue(ProseFontSizeProperty);
        set => SetValue(ProseFontSizeProperty, value);
    }

    /// <summary>
    /// These events forward add and remove to the inner editor's objects, so handlers receive the
    /// sender those objects pass, not this control.
    /// </summary>
    public event EventHandler? CaretMoved
    {
        add => _prose.TextArea.Caret.PositionChanged += value;
        remove => _prose.TextArea.Caret.PositionChanged -= value;
    }

    public event EventHandler? SelectionChanged
    {
        add => _prose.TextArea.SelectionChanged += value;
        remove => _prose.TextArea.SelectionChanged -= value;
    }

    public event EventHandler? TextChanged
    {
        add => _prose.TextChanged += value;
        remove => _prose.TextChanged -= value;
    }

    public void AddLineTransformer(IVisualLineTransformer transformer) =>
        _prose.TextArea.TextView.LineTransformers.Add(transformer);

    public void AddLeftMargin(AbstractMargin margin) =>
        _prose.TextArea.LeftMargins.Add(margin);

    public void AddBackgroundRenderer(IBackgroundRenderer renderer) =>
        _prose.TextArea.TextView.BackgroundRenderers.Add(renderer);

    internal TextView TextViewForOverlayLayers => _prose.TextArea.TextView;

    internal void InsertTextViewOverlayLayer(Control layer) =>
        _prose.TextArea.TextView.InsertLayer(layer, KnownLayer.Caret, LayerInsertionPosition.Above);

    public TextDocument Document => _prose.Document;

    public bool LastChangeWasUndoRedoPlayback => _lastChangeWasUndoRedoPlayback;

    internal AvaloniaEdit.TextEditor InnerProseEditor => _prose;

    /// <summary>
    /// Reports TextEditorCapabilities.None while no view model is attached.
    /// </summary>
    public TextEditorCapabilities Capabilities =>
        ViewModel?.Capabilities ?? TextEditorCapabilities.None;

    /// <summary>Settings of the attached view model, if any.</summary>
    public Elvoro.AppDomain.Settings.ISettingsService? SettingsService =>
        ViewModel?.Settings;

    public IStatusNotificationService? StatusNotifications =>
        ViewModel?.StatusNotifications;

    /// <summary>
    /// AnchorsRebuilt fires after each RebuildAnchors; DocumentAssigned fires once at the end of
    /// each view model attach.
    /// </summary>
    public event Action? AnchorsRebuilt;
    public event Action? DocumentAssigned;

    /// <summary>Optional factory for the editor document of an annotated text.</summary>
    public Func<IAnnotatedText, TextDocument>? DocumentSource { get; set; }

    /// <summary>Optional replacement for the default commit path.</summary>
    public Action<ProseEditorViewModel>? CommitOverride { get; set; }

    /// <summary>
    /// Optional weak registry that lets the app-level "Save" flush the live prose into the
    /// view model without relying on keyboard focus (toolbar/title buttons steal focus).
    /// </summary>
    public ILiveEditCommitRegistry? LiveEditCommitRegistry
    {
        get => _liveEditCommitRegistry;
        set
        {
            // Setting the same registry again does nothing; a new registry first drops the old
            // registration so Commit is never registered twice.
            if (ReferenceEquals(_liveEditCommitRegistry, value))
                return;

            _liveEditCommitRegistration?.Dispose();
            _liveEditCommitRegistration = null;
            _liveEditCommitRegistry = value;

            // If already attached to a window, register immediately; otherwise the
            // AttachedToVisualTree handler will do it when we actually attach.
            if (TopLevel.GetTopLevel(this) is not null)
                RegisterLiveEditCommit();
        }
    }

    /// <summary>
    /// The guard keeps a single registration; both the setter and the attach handler call this
    /// method, and whichever runs first with a registry wins.
    /// </summary>
    private void RegisterLiveEditCommit()
    {
        if (_liveEditCommitRegistration is not null || _liveEditCommitRegistry is null)
            return;

        _liveEditCommitRegistration = _liveEditCommitRegistry.RegisterLiveEditCommit(Commit);
    }

    public void FocusProse()
    {
        _prose.TextArea.Focus();
    }

    /// <summary>Writes prose text and annotation anchors onto the view model (no focus change).</summary>
    public void Commit()
    {
        if (IsReadOnly)
            return; // a viewer's (read-only) prose is never written back into the domain model

        // An override replaces the whole default path, death reconciliation included, and is
        // called only when a view model is attached.
        if (CommitOverride is { } commit)
        {
            if (ViewModel is not null)
                commit(ViewModel);
            return;
        }

        // The commit is skipped when no view model is attached or while the view model reports
        // IsRefreshing.
        if (ViewModel is not { IsRefreshing: false })
            return;

        // Capture tombstones BEFORE reconciling view-model annotations, which may remove them.
        var diedAnnotationIds = DiedAnnotationIds();
        var diedFormatIds = DiedFormatIds();
        // The anchors are read once and passed to both the reconciliation and CommitText, so the
        // text and the anchors are committed from the same snapshot.
        var anchors = CurrentAnnotationAnchors();
        var formatAnchors = CurrentFormatAnchors();
        ViewModel.ReconcileAnnotationDeaths(diedAnnotationIds, anchors);
        ViewModel.ReconcileFormatDeaths(diedFormatIds, formatAnchors);
        ViewModel.CommitText(_prose.Text, anchors, formatAnchors);
    }

    /// <summary>Commits, runs the action, then returns focus to the prose.</summary>
    public void WithCommit(Action action)
    {
        // Committing first lets the action see the view model with the latest text and anchors;
        // focus then goes back to the prose.
        Commit();
        action();
        _prose.TextArea.Focus();
    }

    protected override void OnViewModelAttached(ProseEditorViewModel viewModel)
    {
        // Annotation and format changes share one handler, which rebuilds every span track and
        // redraws.
        viewModel.AnnotationsChanged += OnAnnotationsChanged;
        viewModel.FormatsChanged += OnAnnotationsChanged;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // The subclass hook runs before any document is assigned to the inner editor.
        OnAuthoringLayerAttached(viewModel);

        // A document from DocumentSource may carry different text, so it is overwritten with the
        // target's text. TextChanged is unhooked meanwhile, and EditorText is set once directly
        // instead.
        var doc = DocumentSource?.Invoke(viewModel.Target)
               ?? new TextDocument(viewModel.Target.Text);
        _prose.TextChanged -= OnProseChanged;
        try
        {
            _prose.Document = doc;
            if (doc.Text != viewModel.Target.Text)
                doc.Text = viewModel.Target.Text;

            viewModel.EditorText = doc.Text;
        }
        finally
        {
            _prose.TextChanged += OnProseChanged;
        }

        // The previous span document is detached before its replacement registers readers for the
        // annotation, inline-format and paragraph-format tracks. The two format tracks share
        // DomainHasFormatId.
        _spanDocument?.Detach();
        _spanDocument = new SpanDocument(doc);
        _spanDocument.RegisterTrack(SpanTrackKind.Annotation, ReadAnnotationsFromDomain, DomainHasAnnotationId);
        _spanDocument.RegisterTrack(SpanTrackKind.InlineFormat, ReadInlineFormatsFromDomain, DomainHasFormatId);
        _spanDocument.RegisterTrack(SpanTrackKind.ParagraphFormat, ReadParagraphFormatsFromDomain, DomainHasFormatId);
        // The comment track is added only when RegisterCommentTrack was called earlier; a later
        // call registers it on the current span document itself.
        if (_commentTrackBinding is { } c)
            _spanDocument.RegisterTrack(SpanTrackKind.Comment, c.Read, c.DomainHasId);
        _spanDocument.Restored += () => _prose.TextArea.TextView.Redraw();

        // Moves the playback-capture subscription from the previous document to the new one.
        if (_playbackTrackedDocument is not null)
            _playbackTrackedDocument.Changed -= OnDocumentChangedForPlaybackCapture;
        doc.Changed += OnDocumentChangedForPlaybackCapture;
        _playbackTrackedDocument = doc;

        // Runs before the explicit RebuildAnchors below, so the tracks read the formats as they
        // stand after stripping.
        viewModel.StripDisallowedFormats();

        RebuildAnchors();
        DocumentAssigned?.Invoke();
    }

    /// <summary>Registers a comment span track against the live document; it is re-registered on each bind.</summary>
    public void RegisterCommentTrack(Func<IReadOnlyList<LiveSpan>> domainRead, Func<Guid, bool> domainHasId)
    {
        // Calling again replaces the stored binding used on future attaches and re-registers on
        // the current span document, if there is one.
        ArgumentNullException.ThrowIfNull(domainRead);
        ArgumentNullException.ThrowIfNull(domainHasId);
        _commentTrackBinding = new SpanTrackBinding(domainRead, domainHasId);
        _spanDocument?.RegisterTrack(SpanTrackKind.Comment, domainRead, domainHasId);
    }

    /// <summary>Rebuilds all span tracks from the domain and redraws.</summary>
    public void RebuildSpanTracks()
    {
        RebuildAnchors();
        _prose.TextArea.TextView.Redraw();
    }

    public LiveSpan? TryGetSpan(Guid id) => _spanDocument?.TryGet(id);

    /// <summary>
    /// Commits first, while the buffer, span document and view model are still linked, then tears
    /// down the span document and playback subscription. Cancelling the scheduler stops a pending
    /// idle tick from committing after the detach.
    /// </summary>
    protected override void OnViewModelDetaching(ProseEditorViewModel viewModel)
    {
        Commit();
        OnAuthoringLayerDetaching(viewModel);

        _spanDocument?.Detach();
        _spanDocument = null;
        if (_playbackTrackedDocument is not null)
            _playbackTrackedDocument.Changed -= OnDocumentChangedForPlaybackCapture;
        _playbackTrackedDocument = null;

        viewModel.AnnotationsChanged -= OnAnnotationsChanged;
        viewModel.FormatsChanged -= OnAnnotationsChanged;
        viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _idleCommitScheduler.Cancel();
    }

    protected virtual void OnAuthoringLayerAttached(ProseEditorViewModel viewModel)
    {
    }

    protected virtual void OnAuthoringLayerDetaching(ProseEditorViewModel viewModel)
    {
    }

    protected virtual void OnProseAttachedToTree()
    {
    }

    protected virtual void OnProseDetachedFromTree()
    {
    }

    /// <summary>
    /// The default commits on focus loss; an override that does not call the base skips that
    /// commit.
    /// </summary>
    protected virtual void OnProseLostFocus()
    {
        Commit();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // Only EditorText matters here, and an equal buffer is left alone, so the echo from
        // OnProseChanged never reloads the text.
        if (e.PropertyName != nameof(ProseEditorViewModel.EditorText))
            return;

        if (_prose.Text == ViewModel.EditorText)
            return;

        _prose.TextChanged -= OnProseChanged;
        try
        {
            // Replacing the whole text can leave span offsets beyond the new length, so the
            // anchors are rebuilt from the domain afterwards.
            _prose.Document.Text = ViewModel.EditorText;
        }
        finally
        {
            _prose.TextChanged += OnProseChanged;
        }

        RebuildAnchors();
    }

    private void OnProseChanged(object? sender, EventArgs e)
    {
        if (ViewModel is null)
            return;

        // The property handler is unhooked while EditorText is set, so this write is not applied
        // back into the buffer.
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        try
        {
            ViewModel.EditorText = _prose.Text;
        }
        finally
        {
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        // Only an editor inside a top level schedules an idle commit.
        if (TopLevel.GetTopLevel(this) is not null)
            _idleCommitScheduler.Poke();
    }

    private void OnIdleCommitTick()
    {
        // No tick commits while no view model is attached or while the view model is refreshing.
        if (ViewModel is not { IsRefreshing: false })
            return;

        // The tick does not commit while an undo or redo is replaying, because the buffer and the
        // span tracks may be between steps at that moment.
        // AcceptChanges is false exactly while the undo stack replays an undo or redo.
        if (!_prose.Document.UndoStack.AcceptChanges)
            return;

        Commit();
    }

    private void OnDocumentChangedForPlaybackCapture(object? sender, DocumentChangeEventArgs e)
    {
        // AcceptChanges is false while the undo stack replays, so the flag is true exactly when
        // the latest change came from undo or redo.
        _lastChangeWasUndoRedoPlayback = !_prose.Document.UndoStack.AcceptChanges;
    }

    protected virtual void OnAnnotationsChanged()
    {
        RebuildAnchors();
        _prose.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Each of these commit readers calls ReadForCommit anew and returns an empty list when no view
    /// model or span document is attached.
    /// </summary>
    public IReadOnlyList<TextAnnotationAnchor> CurrentAnnotationAnchors()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.ReadForCommit().AnnotationAnchors;
    }

    /// <summary>Annotations swept away this session.</summary>
    public IReadOnlyList<AnnotationId> DiedAnnotationIds()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.ReadForCommit().DiedAnnotationIds;
    }

    public IReadOnlyList<FormatSpanAnchor> CurrentFormatAnchors()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.ReadForCommit().FormatAnchors;
    }

    /// <summary>Inline/paragraph marks swept away this session.</summary>
    public IReadOnlyList<FormatSpanId> DiedFormatIds()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.ReadForCommit().DiedFormatIds;
    }

    /// <summary>Anchors of the comment span track.</summary>
    public IReadOnlyList<DraftCommentAnchor> CurrentCommentAnchors()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.ReadForCommit().CommentAnchors;
    }

    /// <summary>Comments swept away this session.</summary>
    public IReadOnlyList<DraftCommentId> DiedCommentIds()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.ReadForCommit().DiedCommentIds;
    }

    /// <summary>
    /// The live readers take the current spans straight from a track instead of going through
    /// ReadForCommit, and they report no dead ids.
    /// </summary>
    internal IReadOnlyList<TextAnnotationAnchor> CurrentAnnotationAnchorsLive()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.LiveOf(SpanTrackKind.Annotation)
            .Select(span => new TextAnnotationAnchor(
                new AnnotationId(span.Id),
                span.Start,
                span.Length))
            .ToList();
    }

    internal IReadOnlyList<FormatSpanAnchor> CurrentFormatAnchorsLive()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        // Inline spans come first, then paragraph spans; negative lengths are clamped to zero.
        return _spanDocument.LiveOf(SpanTrackKind.InlineFormat)
            .Concat(_spanDocument.LiveOf(SpanTrackKind.ParagraphFormat))
            .Select(span => new FormatSpanAnchor(
                new FormatSpanId(span.Id),
                span.Start,
                Math.Max(0, span.Length)))
            .ToList();
    }

    internal IReadOnlyList<LiveSpan> CurrentFormatSpansLive()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.LiveOf(SpanTrackKind.InlineFormat)
            .Concat(_spanDocument.LiveOf(SpanTrackKind.ParagraphFormat))
            .ToList();
    }

    internal IReadOnlyList<DraftCommentAnchor> CurrentCommentAnchorsLive()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        return _spanDocument.LiveOf(SpanTrackKind.Comment)
            .Select(span => new DraftCommentAnchor(
                new DraftCommentId(span.Id),
                span.Start,
                span.Length))
            .ToList();
    }

    private protected void RebuildAnchors()
    {
        // Every registered track re-reads its domain reader, and those readers may reconcile
        // overflowing spans as dead during the rebuild.
        _spanDocument?.RebuildFromDomain();
        AnchorsRebuilt?.Invoke();
    }

    /// <summary>
    /// Track reader: annotations clamped to the buffer; those starting past its end are reconciled as dead.
    /// </summary>
    private IReadOnlyList<LiveSpan> ReadAnnotationsFromDomain()
    {
        // Example with a buffer of length 10: start 8 and length 5 give end min(13, 10) = 10, so
        // the span runs from 8 with length 2. Start 10 is reconciled as dead with no anchors.
        // Start 4 with length 0 is dropped but not reconciled.
        if (ViewModel is null)
            return [];

        var bufferLen = _prose.Document.TextLength;
        // The lists are allocated only when the first item needs them.
        List<LiveSpan>? spans = null;
        List<AnnotationId>? overflowGhosts = null;
        foreach (var annotation in ViewModel.Annotations)
        {
            if (annotation.Start >= bufferLen)
            {
                (overflowGhosts ??= []).Add(annotation.Id);
                continue;
            }

            var end = Math.Min(annotation.Start + annotation.Length, bufferLen);
            if (end <= annotation.Start)
                continue;

            (spans ??= []).Add(new LiveSpan(
                annotation.Id.Value, SpanTrackKind.Annotation,
                annotation.Start, end - annotation.Start,
                FormatKind: null, ColorHex: string.Empty,
                BirthSequence: annotation.BirthSequence));
        }

        if (overflowGhosts is not null)
            ViewModel.ReconcileAnnotationDeaths(overflowGhosts, []);

        return spans ?? [];
    }

    private IReadOnlyList<LiveSpan> ReadInlineFormatsFromDomain()
    {
        if (ViewModel is null)
            return [];

        var bufferLen = _prose.Document.TextLength;
        List<LiveSpan>? spans = null;
        List<FormatSpanId>? overflowGhosts = null;
        foreach (var format in ViewModel.Formats)
        {
            // The same clamping as for annotations, limited to inline format kinds.
            if (!FormatKinds.IsInline(format.Kind))
                continue;

            if (format.Start >= bufferLen)
            {
                (overflowGhosts ??= []).Add(format.Id);
                continue;
            }

            var end = Math.Min(format.Start + format.Length, bufferLen);
            if (end <= format.Start)
                continue;

            (spans ??= []).Add(new LiveSpan(
                format.Id.Value, SpanTrackKind.InlineFormat,
                format.Start, end - format.Start,
                format.Kind,
                format.ColorHex,
                format.BirthSequence));
        }

        if (overflowGhosts is not null)
            ViewModel.ReconcileFormatDeaths(overflowGhosts, []);

        return spans ?? [];
    }

    private IReadOnlyList<LiveSpan> ReadParagraphFormatsFromDomain()
    {
        if (ViewModel is null)
            return [];

        var bufferLen = _prose.Document.TextLength;
        List<LiveSpan>? spans = null;
        List<FormatSpanId>? overflowGhosts = null;
        foreach (var format in ViewModel.Formats)
        {
            if (!FormatKinds.IsParagraph(format.Kind))
                continue;

            // Unlike inline marks, a paragraph mark starting exactly at the buffer end is kept
            // with length 0. For example, start 10 and length 3 in a buffer of length 10 give
            // length max(0, 0) = 0.
            if (format.Start > bufferLen)
            {
                (overflowGhosts ??= []).Add(format.Id);
                continue;
            }

            var end = Math.Min(format.Start + format.Length, bufferLen);

            (spans ??= []).Add(new LiveSpan(
                format.Id.Value, SpanTrackKind.ParagraphFormat,
                format.Start, Math.Max(0, end - format.Start),
                format.Kind,
                format.ColorHex,
                format.BirthSequence));
        }

        if (overflowGhosts is not null)
            ViewModel.ReconcileFormatDeaths(overflowGhosts, []);

        return spans ?? [];
    }

    /// <summary>
    /// The span document uses these checks; an id also counts as present while its revival is
    /// pending.
    /// </summary>
    private bool DomainHasAnnotationId(Guid id) =>
        ViewModel is not null && ViewModel.AnnotationExistsOrPendingRevival(new AnnotationId(id));

    private bool DomainHasFormatId(Guid id) =>
        ViewModel is not null && ViewModel.FormatExistsOrPendingRevival(new FormatSpanId(id));

    private protected IReadOnlyList<FormatRun> CurrentFormatRuns()
    {
        if (ViewModel is null || _spanDocument is null)
            return [];

        // ToDictionary requires unique format ids; a span whose id is not among the formats gets
        // indent level 0.
        var formatById = ViewModel.Formats.ToDictionary(format => format.Id, format => format.IndentLevel);
        var runs = new List<FormatRun>();
        foreach (var span in _spanDocument.LiveOf(SpanTrackKind.InlineFormat)
            .Concat(_spanDocument.LiveOf(SpanTrackKind.ParagraphFormat)))
        {
            if (span.FormatKind is not { } kind)
                continue;

            var start = span.Start;
            var end = span.End;
            // Inverted spans are dropped, and empty spans survive only for paragraph kinds. For
            // example, a bold span from 5 to 5 is skipped, while a paragraph mark from 5 to 5
            // becomes a run of length 0.
            if (end < start)
                continue;
            if (end == start && !FormatKinds.IsParagraph(kind))
                continue;

            var indentLevel = formatById.GetValueOrDefault(new FormatSpanId(span.Id), 0);
            runs.Add(new FormatRun(kind, start, end - start, indentLevel) { ColorHex = span.ColorHex });
        }

        return runs;
    }

    /// <summary>
    /// Only exact matches count: the live span must start at start and end at start + length.
    /// Annotations with no live span, or that merely overlap the range, are left out.
    /// </summary>
    private protected List<TextAnnotation> AnnotationsOnSpan(int start, int length)
    {
        var results = new List<TextAnnotation>();
        if (ViewModel is null || _spanDocument is null)
            return results;

        foreach (var annotation in ViewModel.Annotations)
        {
            if (_spanDocument.TryGet(annotation.Id.Value) is not { } live)
                continue;

            if (live.Start == start && live.End == start + length)
                results.Add(annotation);
        }

        return results;
    }

    public IReadOnlyCollection<TagId> MentionTagIdsOnSelection()
    {
        // The selection must cover an annotation's span exactly, and the set collapses repeated
        // tag ids.
        if (_prose.SelectionLength <= 0)
            return [];
        return AnnotationsOnSpan(_prose.SelectionStart, _prose.SelectionLength)
            .Where(annotation => annotation.TagId is not null)
            .Select(annotation => annotation.TagId!.Value)
            .ToHashSet();
    }

    public IReadOnlyCollection<BackgroundNoteId> MentionNoteIdsOnSelection()
    {
        if (_prose.SelectionLength <= 0)
            return [];
        return AnnotationsOnSpan(_prose.SelectionStart, _prose.SelectionLength)
            .Where(annotation => annotation.NoteId is not null)
            .Select(annotation => annotation.NoteId!.Value)
            .ToHashSet();
    }

    private IReadOnlyList<TextAnnotationColorizer.AnnotationSpan> CurrentAnnotationSpans()
    {
        if (ViewModel is null || !ShowAnnotations || _spanDocument is null)
            return [];

        var spans = new List<TextAnnotationColorizer.AnnotationSpan>();
        foreach (var annotation in ViewModel.Annotations)
        {
            // Annotations without a live span, or whose live span is empty, are not colored.
            if (_spanDocument.TryGet(annotation.Id.Value) is not { } live || live.End <= live.Start)
                continue;

            // An annotation with a note id takes the note color; every other annotation takes the
            // link color.
            var color = annotation.NoteId is not null ? _noteColor : _linkColor;
            spans.Add(new TextAnnotationColorizer.AnnotationSpan(
                live.Start,
                live.End,
                color,
                annotation.Id.Value,
                live.BirthSequence));
        }

        return spans;
    }

    public void SelectSpan(int start, int length)
    {
        // Invalid ranges are ignored without error; for example, in a 20-character document, start
        // 15 with length 6 reaches 21 and does nothing.
        if (start < 0 || length <= 0 || start + length > _prose.Document.TextLength)
            return;

        _prose.Select(start, length);
        ScrollToOffset(start);
    }

    private protected DeferredEditScope CaptureDeferredEditScope() =>
        new(ViewModel, _prose.Document);

    private protected bool DeferredEditScopeChanged(DeferredEditScope scope) =>
        !ReferenceEquals(ViewModel, scope.ViewModel)
        || !ReferenceEquals(_prose.Document, scope.Document);

    /// <summary>
    /// Pushes a document undo step whose undo and redo replay the given domain annotation command.
    /// Call after the command has been applied.
    /// </summary>
    private protected void RegisterDocumentAnnotationUndo(Command command)
    {
        // The view model is captured now, so a later undo or redo replays against the view model
        // present at registration. Each replay commits first so the view model holds the current
        // text and anchors. Without a span document nothing is pushed.
        var viewModel = ViewModel;
        if (viewModel is null)
            return;

        _spanDocument?.ApplyExplicit(
            domainUndo: () =>
            {
                Commit();
                viewModel.UndoDocumentAnnotationCommand(command);
            },
            domainRedo: () =>
            {
                Commit();
                viewModel.RedoDocumentAnnotationCommand(command);
            });
    }

    /// <summary>Pushes a span undo step with a custom domain undo/redo pair.</summary>
    public void PushSpanUndo(Action domainUndo, Action domainRedo) =>
        _spanDocument?.ApplyExplicit(domainUndo, domainRedo);

    /// <summary>
    /// Document-owned mutation with a custom domain undo/redo pair, grouped into one document
    /// undo step. When execution makes no change, nothing is pushed.
    /// </summary>
    public bool ExecuteDocumentOwnedMutation(
        Func<bool> execute,
        Action domainUndo,
        Action domainRedo)
    {
        ArgumentNullException.ThrowIfNull(execute);
        ArgumentNullException.ThrowIfNull(domainUndo);
        ArgumentNullException.ThrowIfNull(domainRedo);

        // Throws before opening an undo group when no span document exists.
        var spanDocument = _spanDocument
            ?? throw new InvalidOperationException("A document-owned mutation requires an attached editor.");
        var undoStack = _prose.Document.UndoStack;
        // The group wraps both the execute step and the span undo step, so one undo reverses both.
        // The finally block closes the group even when execute returns false or throws, and any
        // text edits execute made stay in that group.
        undoStack.StartUndoGroup();
        try
        {
            if (!execute())
                return false;

            spanDocument.ApplyExplicit(domainUndo, domainRedo);
            return true;
        }
        finally
        {
            undoStack.EndUndoGroup();
        }
    }

    private TextVisualLineLayout ResolveVisualLineLayout(VisualLine visualLine)
    {
        // Gathers the runs touching the line's first document line, one per category.
        var runs = CurrentFormatRuns();
        var firstLine = visualLine.FirstDocumentLine;
        FormatRun? alignmentRun = null;
        FormatRun? paragraphRun = null;
        FormatRun? listRun = null;

        foreach (var run in runs)
        {
            // Overlap, not just start-in-range, so runs reaching into the line still apply.
            if (run.Start > firstLine.EndOffset || run.End < firstLine.Offset)
                continue;
            // A scene break anywhere on the line ends the search with centered text and no indent.
            if (run.Kind == FormatKind.SceneBreak)
                return new TextVisualLineLayout(Avalonia.Media.TextAlignment.Center, 0);
            // When several runs of one category touch the line, the last one in run order wins.
            if (FormatKinds.IsAlignment(run.Kind))
                alignmentRun = run;
            else if (FormatKinds.IsList(run.Kind))
                listRun = run;
            else if (FormatKinds.IsStructuralParagraph(run.Kind))
                paragraphRun = run;
        }

        var alignment = alignmentRun?.Kind switch
        {
            FormatKind.AlignCenter => Avalonia.Media.TextAlignment.Center,
            FormatKind.AlignRight => Avalonia.Media.TextAlignment.Right,
            FormatKind.AlignJustify => Avalonia.Media.TextAlignment.Justify,
            _ => Avalonia.Media.TextAlignment.Left
        };

        // The 32-unit indent applies only under manuscript layout with the first-line indent
        // setting on and an eligible mix of paragraph, list and alignment kinds; for example, a
        // centered line takes no indent when IsFirstLineIndentEligible rejects its alignment kind.
        var manuscriptIndent = ViewModel?.Capabilities.ManuscriptLayout == true
            && Settings.Current.DraftFirstLineIndent
            && ParagraphLayoutMath.IsFirstLineIndentEligible(
                paragraphRun?.Kind, listRun?.Kind, alignmentRun?.Kind)
                ? 32d
                : 0d;

        return new TextVisualLineLayout(alignment, manuscriptIndent);
    }
}
