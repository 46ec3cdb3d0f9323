/*
 * Renders prose by rebuilding the whole paragraph stack whenever Text, Runs, Annotations or
 * ManuscriptLayout change. A change to OwnsScroll only moves the existing stack in or out of the
 * scroll viewer. Rebuild splits the text on line feeds and tracks each paragraph's document
 * offset. BuildParagraph chooses the paragraph's kinds, indent and any marker or indent prefix,
 * and BuildInlines cuts the paragraph into runs at every format and annotation boundary. Each
 * paragraph block keeps its offset, prefix length and the annotations in its Tag, so the pointer
 * handlers can turn a hit position back into a document offset and find the annotation under the
 * pointer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Text.Rendering;

/// <summary>
/// Read-only formatted prose: <see cref="Text"/> split into paragraphs, each drawn with its
/// paragraph formats (title and heading scale, list marker, screenplay indent, alignment, scene
/// break) and its inline formats (bold, italic, underline, strikethrough, text colour, highlight)
/// from <see cref="Runs"/>. <see cref="Annotations"/> are underlined; with
/// <see cref="LinksEnabledProperty"/> on, clicking one asks the hosting editor to open its tag or
/// note, and hovering shows what <see cref="AnnotationPreviewResolverProperty"/> returns for it.
/// </summary>
public class FormattedTextView : UserControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<FormattedTextView, string?>(nameof(Text));

    public static readonly StyledProperty<IReadOnlyList<FormatRun>?> RunsProperty =
        AvaloniaProperty.Register<FormattedTextView, IReadOnlyList<FormatRun>?>(nameof(Runs));

    public static readonly StyledProperty<IReadOnlyList<AnnotationHoverSpan>?> AnnotationsProperty =
        AvaloniaProperty.Register<FormattedTextView, IReadOnlyList<AnnotationHoverSpan>?>(nameof(Annotations));

    /// <summary>Wraps the text in its own vertical scroll; off when a host already scrolls.</summary>
    public static readonly StyledProperty<bool> OwnsScrollProperty =
        AvaloniaProperty.Register<FormattedTextView, bool>(nameof(OwnsScroll), true);

    /// <summary>Manuscript paragraphs: a first-line indent on body paragraphs.</summary>
    public static readonly StyledProperty<bool> ManuscriptLayoutProperty =
        AvaloniaProperty.Register<FormattedTextView, bool>(nameof(ManuscriptLayout));

    /// <summary>
    /// Inherited switch for annotation links; a host that shows the text as a reference turns it
    /// off for everything below it.
    /// </summary>
    public static readonly AttachedProperty<bool> LinksEnabledProperty =
        AvaloniaProperty.RegisterAttached<FormattedTextView, Control, bool>("LinksEnabled", true, inherits: true);

    /// <summary>
    /// Inherited resolver of an annotation's hover preview (set once on a read surface); null shows
    /// no preview.
    /// </summary>
    public static readonly AttachedProperty<Func<AnnotationHoverSpan, object?>?> AnnotationPreviewResolverProperty =
        AvaloniaProperty.RegisterAttached<FormattedTextView, Control, Func<AnnotationHoverSpan, object?>?>(
            "AnnotationPreviewResolver", inherits: true);

    /// <summary>
    /// Foreground for annotated text, used only where no text colour run already set one.
    /// </summary>
    private static readonly IBrush LinkBrush = new SolidColorBrush(Color.FromRgb(126, 147, 166));

    /// <summary>
    /// Holds one child per paragraph. It is placed inside _scroll or used directly as Content,
    /// depending on OwnsScroll.
    /// </summary>
    private readonly StackPanel _paragraphs = new() { Spacing = TextRenderMetrics.ParagraphSpacing };
    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    /// <summary>
    /// Four properties trigger a full rebuild, while OwnsScroll only re-parents. LinksEnabled and
    /// the preview resolver are read when a pointer event arrives, so changing them needs no
    /// rebuild.
    /// </summary>
    static FormattedTextView()
    {
        TextProperty.Changed.AddClassHandler<FormattedTextView>((view, _) => view.Rebuild());
        RunsProperty.Changed.AddClassHandler<FormattedTextView>((view, _) => view.Rebuild());
        AnnotationsProperty.Changed.AddClassHandler<FormattedTextView>((view, _) => view.Rebuild());
        ManuscriptLayoutProperty.Changed.AddClassHandler<FormattedTextView>((view, _) => view.Rebuild());
        OwnsScrollProperty.Changed.AddClassHandler<FormattedTextView>((view, _) => view.ApplyScroll());
    }

    /// <summary>
    /// Sets the initial Content with the default OwnsScroll of true. The stack stays empty until
    /// one of the rebuilding properties changes.
    /// </summary>
    public FormattedTextView()
    {
        ApplyScroll();
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public IReadOnlyList<FormatRun>? Runs
    {
        get => GetValue(RunsProperty);
        set => SetValue(RunsProperty, value);
    }

    public IReadOnlyList<AnnotationHoverSpan>? Annotations
    {
        get => GetValue(AnnotationsProperty);
        set => SetValue(AnnotationsProperty, value);
    }

    public bool OwnsScroll
    {
        get => GetValue(OwnsScrollProperty);
        set => SetValue(OwnsScrollProperty, value);
    }

    public bool ManuscriptLayout
    {
        get => GetValue(ManuscriptLayoutProperty);
        set => SetValue(ManuscriptLayoutProperty, value);
    }

    public Func<AnnotationHoverSpan, object?>? AnnotationPreviewResolver
    {
        get => GetValue(AnnotationPreviewResolverProperty);
        set => SetValue(AnnotationPreviewResolverProperty, value);
    }

    public static bool GetLinksEnabled(Control control) => control.GetValue(LinksEnabledProperty);

    public static void SetLinksEnabled(Control control, bool value) => control.SetValue(LinksEnabledProperty, value);

    public static Func<AnnotationHoverSpan, object?>? GetAnnotationPreviewResolver(Control control) =>
        control.GetValue(AnnotationPreviewResolverProperty);

    public static void SetAnnotationPreviewResolver(Control control, Func<AnnotationHoverSpan, object?>? value) =>
        control.SetValue(AnnotationPreviewResolverProperty, value);

    private void ApplyScroll()
    {
        // Both holders are cleared first, because _paragraphs may currently be inside the viewer
        // or be Content directly, and a control can have only one visual parent.
        _scroll.Content = null;
        Content = null;
        if (OwnsScroll)
        {
            _scroll.Content = _paragraphs;
            Content = _scroll;
        }
        else
        {
            Content = _paragraphs;
        }
    }

    /// <summary>
    /// Offsets count the full split line plus its line feed, so a trimmed carriage return still
    /// occupies a position. For "ab\r\ncd" the paragraphs are "ab" at 0 and "cd" at 4. Null or
    /// empty text yields one empty paragraph.
    /// </summary>
    private void Rebuild()
    {
        _paragraphs.Children.Clear();
        var text = Text ?? string.Empty;
        var runs = Runs ?? [];
        var annotations = Annotations ?? [];
        var start = 0;
        foreach (var line in text.Split('\n'))
        {
            var paragraphText = line.TrimEnd('\r');
            _paragraphs.Children.Add(BuildParagraph(paragraphText, start, runs, annotations));
            start += line.Length + 1;
        }
    }

    private Control BuildParagraph(string paragraph, int start, IReadOnlyList<FormatRun> runs, IReadOnlyList<AnnotationHoverSpan> annotations)
    {
        var end = start + paragraph.Length;
        // A paragraph run applies when it starts no later than the paragraph's last character and
        // ends after its start. Example: a paragraph at 4 of length 2 matches runs with Start <= 5
        // and End > 4. An empty paragraph uses its own start as the last position.
        var paragraphKinds = runs
            .Where(run => FormatKinds.IsParagraph(run.Kind) && run.Start <= Math.Max(start, end - 1) && run.End > start)
            .ToList();
        var kinds = paragraphKinds.Select(run => run.Kind).ToList();

        // A scene break replaces the paragraph with the centred glyph and drops its text and
        // inline formats. The block gets no Tag or handlers, so it shows no links.
        if (kinds.Contains(FormatKind.SceneBreak))
        {
            return new TextBlock
            {
                Text = TextRenderMetrics.SceneBreakGlyph,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
        }

        // When several alignment kinds are present, center wins over right, right over justify,
        // and left is the fallback.
        var block = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = kinds.Contains(FormatKind.AlignCenter) ? TextAlignment.Center
                : kinds.Contains(FormatKind.AlignRight) ? TextAlignment.Right
                : kinds.Contains(FormatKind.AlignJustify) ? TextAlignment.Justify
                : TextAlignment.Left,
        };
        // Any scale other than 1 enlarges the font and also makes the whole paragraph bold.
        var scale = TextRenderMetrics.StructuralScale(kinds);
        if (scale != 1d)
        {
            block.FontSize = FontSize * scale;
            block.FontWeight = FontWeight.Bold;
        }

        var inlines = new InlineCollection();
        // The Kind and Length checks, not a null test, decide whether a list run was found.
        var list = paragraphKinds.FirstOrDefault(run => FormatKinds.IsList(run.Kind));
        double indent = 0;
        if (FormatKinds.IsList(list.Kind) && list.Length > 0)
        {
            // The indent grows with depth: level 0 indents by one IndentWidth, level 1 by two.
            indent = TextRenderMetrics.IndentWidth * (list.IndentLevel + 1);
            var markerText = list.Kind == FormatKind.Numbered
                ? NumberFor(start, list, runs) + TextRenderMetrics.NumberSuffix
                : TextRenderMetrics.BulletGlyph(list.IndentLevel);
            inlines.Add(new Run(markerText + " "));
        }
        else if (kinds.FirstOrDefault(FormatKinds.IsScreenplay) is var screenplay && FormatKinds.IsScreenplay(screenplay))
        {
            indent = TextRenderMetrics.ScreenplayIndent(screenplay);
        }
        else if (ManuscriptLayout && paragraph.Length > 0 && !kinds.Any(FormatKinds.IsStructuralParagraph) && !kinds.Any(FormatKinds.IsAlignment))
        {
            inlines.Add(new Run(new string(' ', 4)));
        }

        block.Margin = new Thickness(indent, 0, 0, 0);
        // The marker or indent run is not document text; its length maps hit positions back.
        block.Tag = new ParagraphContext(start, inlines.Count > 0 && inlines[0] is Run marker ? marker.Text?.Length ?? 0 : 0, annotations);
        foreach (var inline in BuildInlines(paragraph, start, runs, annotations))
            inlines.Add(inline);
        block.Inlines = inlines;

        // Handlers are attached only when annotations exist. Each rebuild creates new blocks, so
        // no handler is detached.
        if (annotations.Count > 0)
        {
            block.PointerReleased += OnParagraphPointerReleased;
            block.PointerMoved += OnParagraphPointerMoved;
        }

        return block;
    }

    /// <summary>The position of a numbered paragraph among the numbered paragraphs of its level just before it.</summary>
    private static int NumberFor(int start, FormatRun list, IReadOnlyList<FormatRun> runs) =>
        runs.Count(run => run.Kind == FormatKind.Numbered && run.IndentLevel == list.IndentLevel && run.Start < start) + 1;

    private IEnumerable<Inline> BuildInlines(string paragraph, int start, IReadOnlyList<FormatRun> runs, IReadOnlyList<AnnotationHoverSpan> annotations)
    {
        var end = start + paragraph.Length;
        // Only runs overlapping the paragraph are kept, so an empty paragraph gets no inline runs.
        var inlineRuns = runs.Where(run => FormatKinds.IsInline(run.Kind) && run.End > start && run.Start < end).ToList();
        var spans = annotations.Where(span => span.Start + span.Length > start && span.Start < end).ToList();
        // The sorted set removes duplicate cuts and keeps them in order, and every boundary is
        // clamped into the paragraph. Example: paragraph 10..20, bold 12..15, annotation 14..25
        // gives cuts 10, 12, 14, 15, 20. The piece 14..15 is bold and annotated, and 15..20 is
        // annotated only.
        var cuts = new SortedSet<int> { start, end };
        foreach (var run in inlineRuns)
        {
            cuts.Add(Math.Clamp(run.Start, start, end));
            cuts.Add(Math.Clamp(run.End, start, end));
        }

        foreach (var span in spans)
        {
            cuts.Add(Math.Clamp(span.Start, start, end));
            cuts.Add(Math.Clamp(span.Start + span.Length, start, end));
        }

        var points = cuts.ToList();
        for (var index = 0; index < points.Count - 1; index++)
        {
            var from = points[index];
            var to = points[index + 1];
            if (to <= from)
                continue;

            var run = new Run(paragraph.Substring(from - start, to - from));
            // Every boundary of a kept run is a cut, so each run either spans a piece completely
            // or misses it. That makes the full-span test enough.
            var covering = inlineRuns.Where(candidate => candidate.Start <= from && candidate.End >= to).ToList();
            if (covering.Any(candidate => candidate.Kind == FormatKind.Bold))
                run.FontWeight = FontWeight.Bold;
            if (covering.Any(candidate => candidate.Kind == FormatKind.Italic))
                run.FontStyle = FontStyle.Italic;

            var decorations = new TextDecorationCollection();
            if (covering.Any(candidate => candidate.Kind == FormatKind.Underline))
                decorations.AddRange(TextDecorations.Underline);
            if (covering.Any(candidate => candidate.Kind == FormatKind.Strikethrough))
                decorations.AddRange(TextDecorations.Strikethrough);

            // If several text colour runs cover a piece, the first in Runs order wins. A hex that
            // fails to parse leaves the default foreground.
            if (covering.FirstOrDefault(candidate => candidate.Kind == FormatKind.TextColor).ColorHex is { } colorHex
                && BrushCache.TryParseColor(colorHex, out var color))
            {
                run.Foreground = BrushCache.GetSolidBrush(color);
            }

            // The highlight colour is passed through HighlightWash before becoming the background
            // brush.
            if (covering.FirstOrDefault(candidate => candidate.Kind == FormatKind.Highlight).ColorHex is { } highlightHex
                && BrushCache.TryParseColor(highlightHex, out var highlight))
            {
                run.Background = BrushCache.GetSolidBrush(TextRenderMetrics.HighlightWash(highlight));
            }

            // Annotated pieces are underlined. They take LinkBrush only when no text colour was
            // set above.
            if (spans.Any(span => span.Start <= from && span.Start + span.Length >= to))
            {
                decorations.AddRange(TextDecorations.Underline);
                run.Foreground ??= LinkBrush;
            }

            // The decorations are assigned only when non-empty, so plain pieces keep their
            // inherited decorations.
            if (decorations.Count > 0)
                run.TextDecorations = decorations;
            yield return run;
        }
    }

    /// <summary>
    /// Maps a point to a document offset as paragraph start plus hit position minus prefix length.
    /// It then returns the first annotation whose half-open range holds that offset.
    /// </summary>
    private static AnnotationHoverSpan? AnnotationAt(SelectableTextBlock block, Point point)
    {
        if (block.Tag is not ParagraphContext context)
            return null;

        // Points beyond the laid-out text report IsInside false and find no annotation.
        var hit = block.TextLayout.HitTestPoint(point);
        if (!hit.IsInside)
            return null;

        var offset = context.Start + hit.TextPosition - context.PrefixLength;
        return context.Annotations.FirstOrDefault(span => offset >= span.Start && offset < span.Start + span.Length);
    }

    private sealed record ParagraphContext(int Start, int PrefixLength, IReadOnlyList<AnnotationHoverSpan> Annotations);

    /// <summary>
    /// Only a left-button release counts as a click. LinksEnabled is read from the inherited value
    /// at this control, so an ancestor can switch links off.
    /// </summary>
    private void OnParagraphPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not SelectableTextBlock block || !GetLinksEnabled(this) || e.InitialPressMouseButton != MouseButton.Left)
            return;

        // A drag that selected text is a selection, not a link click.
        if (!string.IsNullOrEmpty(block.SelectedText))
            return;

        if (AnnotationAt(block, e.GetPosition(block)) is not { } span)
            return;

        // When a span has both ids, the tag wins over the note.
        if (span.TagId is { } tagId)
            EditorNavigation.RaiseTag(this, tagId);
        else if (span.NoteId is { } noteId)
            EditorNavigation.RaiseNote(this, noteId);
        // The event is marked handled for any annotation hit, even one with neither a tag nor a
        // note.
        e.Handled = true;
    }

    private void OnParagraphPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not SelectableTextBlock block)
            return;

        // Recomputed on every move. The hand cursor depends on LinksEnabled, but the tooltip does
        // not. A null resolver or no annotation clears the tip.
        var span = AnnotationAt(block, e.GetPosition(block));
        block.Cursor = span is not null && GetLinksEnabled(this) ? new Cursor(StandardCursorType.Hand) : null;
        ToolTip.SetTip(block, span is not null ? AnnotationPreviewResolver?.Invoke(span) : null);
    }
}
