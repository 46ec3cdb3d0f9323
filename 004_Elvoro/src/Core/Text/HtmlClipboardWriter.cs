/*
 * Turns plain text plus its format runs into an HTML string, one block per paragraph. ToHtml walks
 * the paragraphs in order and asks ParagraphAxes for each one's structural, alignment and list
 * kinds. Paragraphs without a list kind become heading, paragraph or scene-break blocks. List
 * paragraphs go through EmitListItem, which keeps a stack of ListFrame values so that ol/ul and li
 * tags nest by indent level. That stack exists only for one ToHtml call, and it is emptied at each
 * non-list paragraph and again at the end, so every list tag opened is also closed.
 */
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

public static partial class HtmlClipboardWriter
{
    private const string SceneBreakText = "* * *";

    public static string ToHtml(string text, IReadOnlyList<FormatRun> runs)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(runs);

        var paragraphs = FormatRangeMath.EnumerateParagraphs(text, 0, text.Length);
        // Inline runs are filtered once here and the same list is handed to every paragraph's
        // inline rendering, while the full run list is still used for the paragraph-level kinds.
        var inlineRuns = runs.Where(run => FormatKinds.IsInline(run.Kind)).ToList();

        var builder = new System.Text.StringBuilder();
        var stack = new List<ListFrame>();

        foreach (var paragraph in paragraphs)
        {
            var structuralKind = ParagraphAxes.Structural(runs, paragraph);
            var alignmentKind = ParagraphAxes.Alignment(runs, paragraph);
            var (listKind, indentLevel) = ParagraphAxes.List(runs, paragraph);

            // Leaving list content closes every open list and any open li before the block is
            // written, so a block never ends up inside a list.
            if (listKind is null)
            {
                CloseListsDownTo(builder, stack, depth: 0);
                builder.Append(RenderNonListParagraph(text, paragraph, structuralKind, alignmentKind, inlineRuns));
                continue;
            }

            var (itemHtml, liStyle) = RenderListItemContent(text, paragraph, structuralKind, alignmentKind, inlineRuns);
            EmitListItem(builder, stack, listKind.Value, indentLevel, itemHtml, liStyle);
        }

        CloseListsDownTo(builder, stack, depth: 0);
        return builder.ToString();
    }

    private static string RenderNonListParagraph(
        string text,
        ParagraphRange paragraph,
        FormatKind? structuralKind,
        FormatKind? alignmentKind,
        IReadOnlyList<FormatRun> inlineRuns)
    {
        // A scene break ignores the paragraph's own text and alignment and always renders as a
        // centered paragraph holding the fixed marker.
        if (structuralKind == FormatKind.SceneBreak)
        {
            return WrapBlock("p", FormatKind.AlignCenter, SceneBreakText);
        }

        var tag = BlockTag(structuralKind);
        var innerHtml = RenderInline(text, paragraph, inlineRuns);
        return WrapBlock(tag, alignmentKind, innerHtml, structuralKind);
    }

    private static (string ItemHtml, string LiStyle) RenderListItemContent(
        string text,
        ParagraphRange paragraph,
        FormatKind? structuralKind,
        FormatKind? alignmentKind,
        IReadOnlyList<FormatRun> inlineRuns)
    {
        var innerHtml = RenderInline(text, paragraph, inlineRuns);

        // A heading or title inside a list is nested as its own block within the li, and the
        // alignment goes on that block, so the li gets no style; other items put the alignment on
        // the li itself.
        if (structuralKind is FormatKind.Heading1 or FormatKind.Heading2 or FormatKind.Heading3 or FormatKind.Title)
        {
            var nestedTag = BlockTag(structuralKind);
            return (WrapBlock(nestedTag, alignmentKind, innerHtml, structuralKind), string.Empty);
        }

        return (innerHtml, StyleAttribute(alignmentKind));
    }

    /// <summary>
    /// Title and Heading1 both map to h1, and any other kind, including null, maps to p.
    /// </summary>
    private static string BlockTag(FormatKind? structuralKind) => structuralKind switch
    {
        FormatKind.Title => "h1",
        FormatKind.Heading1 => "h1",
        FormatKind.Heading2 => "h2",
        FormatKind.Heading3 => "h3",
        _ => "p"
    };

    /// <summary>
    /// Example: tag "h1", AlignCenter, inner "x" and Title give &lt;h1 data-elvoro-kind="title"
    /// style="text-align:center"&gt;x&lt;/h1&gt;.
    /// </summary>
    private static string WrapBlock(string tag, FormatKind? alignmentKind, string innerHtml, FormatKind? structuralKind = null)
    {
        var structuralAttribute = StructuralAttribute(structuralKind);
        var styleAttribute = StyleAttribute(alignmentKind);
        return $"<{tag}{structuralAttribute}{styleAttribute}>{innerHtml}</{tag}>";
    }

    private static string StructuralAttribute(FormatKind? structuralKind)
    {
        // Only the Title kind needs an explicit marker beyond the <h1> tag itself,
        // since Heading1 and Title both render as <h1>.
        return structuralKind == FormatKind.Title
            ? " data-elvoro-kind=\"title\""
            : string.Empty;
    }

    // Emit `style` rather than the legacy `align` attribute — Tiptap's TextAlign
    // extension reads `text-align` from the parsed style, and most clipboard
    // consumers prefer inline styling over presentational attributes.
    private static string StyleAttribute(FormatKind? alignmentKind) => alignmentKind switch
    {
        FormatKind.AlignCenter => " style=\"text-align:center\"",
        FormatKind.AlignRight => " style=\"text-align:right\"",
        FormatKind.AlignJustify => " style=\"text-align:justify\"",
        _ => string.Empty
    };

    // Combined text-color + highlight-color style attribute for text runs that
    // carry both axes. Returns empty when no axis is set; emits a single
    // `style` attribute carrying the relevant CSS declarations otherwise. Mirrors
    // the alignment encoding in the opposite direction: paragraph alignment is
    // block-level, but these are inline, so they live on the run's <span>.
    private static string ColorStyleAttribute(string? textColorHex, string? highlightColorHex)
    {
        // Example: "#f00" and "#ff0" give style="color:#f00;background-color:#ff0", and a single
        // color gives one declaration with no separator.
        if (textColorHex is null && highlightColorHex is null)
        {
            return string.Empty;
        }

        var declarations = new List<string>(2);
        if (textColorHex is not null)
        {
            declarations.Add($"color:{textColorHex}");
        }
        if (highlightColorHex is not null)
        {
            declarations.Add($"background-color:{highlightColorHex}");
        }

        return $" style=\"{string.Join(';', declarations)}\"";
    }

    // Canonical inline-tag emission order — matches Markdown conventions readers
    // expect for mixed renderings: `**_x_**` rather than `_**x**_`.
    private static readonly FormatKind[] InlineTagOrder =
    {
        FormatKind.Bold, FormatKind.Italic, FormatKind.Strikethrough, FormatKind.Underline
    };

    /// <summary>
    /// Kinds outside the four inline tags map to an empty string, so they add nothing to the
    /// output; CloseTag follows the same rule.
    /// </summary>
    private static string OpenTag(FormatKind kind) => kind switch
    {
        FormatKind.Bold => "<b>",
        FormatKind.Italic => "<i>",
        FormatKind.Strikethrough => "<s>",
        FormatKind.Underline => "<u>",
        _ => string.Empty
    };

    private static string CloseTag(FormatKind kind) => kind switch
    {
        FormatKind.Bold => "</b>",
        FormatKind.Italic => "</i>",
        FormatKind.Strikethrough => "</s>",
        FormatKind.Underline => "</u>",
        _ => string.Empty
    };

    /// <summary>
    /// The ampersand is replaced first; otherwise the &amp; in the entities added by the later
    /// replacements would be escaped a second time.
    /// </summary>
    private static string EscapeHtml(string text) => text
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;");

    /// <summary>
    /// Places one li at the depth given by indentLevel, where negative levels count as 0. Example
    /// with bullets at levels 0, 1, 0: the first item opens ul and li; the second opens a nested ul
    /// inside that li; the third closes the inner li and ul, closes the outer li, then opens a new
    /// one. This gives
    /// &lt;ul&gt;&lt;li&gt;a&lt;ul&gt;&lt;li&gt;b&lt;/li&gt;&lt;/ul&gt;&lt;/li&gt;&lt;li&gt;c, and
    /// a later close finishes it.
    /// </summary>
    private static void EmitListItem(
        System.Text.StringBuilder builder,
        List<ListFrame> stack,
        FormatKind kind,
        int indentLevel,
        string itemHtml,
        string liStyleAttribute)
    {
        var targetDepth = Math.Max(0, indentLevel);

        // Closes every list deeper than the target, including any open li in those lists.
        CloseListsDownTo(builder, stack, depth: targetDepth + 1);

        // If a list already exists at the target depth but is of the other kind, it is closed so
        // that a list of the right kind opens in its place.
        if (stack.Count == targetDepth + 1 && stack[targetDepth].Kind != kind)
        {
            CloseListsDownTo(builder, stack, depth: targetDepth);
        }

        // Each missing outer level is opened with the item's own kind and holds no li.
        while (stack.Count < targetDepth)
        {
            OpenList(builder, stack, kind);
        }

        if (stack.Count == targetDepth)
        {
            OpenList(builder, stack, kind);
        }

        var frame = stack[targetDepth];
        // Any previous item at this depth is closed first, so sibling items never nest inside each
        // other.
        if (frame.LiOpen)
        {
            CloseLi(builder, stack, targetDepth);
        }

        builder.Append("<li").Append(liStyleAttribute).Append('>').Append(itemHtml);
        // ListFrame is a struct, so the updated copy must be stored back into the list. The li is
        // left open so that deeper items can nest inside it.
        stack[targetDepth] = stack[targetDepth] with { LiOpen = true };
    }

    private static void OpenList(System.Text.StringBuilder builder, List<ListFrame> stack, FormatKind kind)
    {
        // Any kind other than Numbered opens an unordered list.
        builder.Append(kind == FormatKind.Numbered ? "<ol>" : "<ul>");
        stack.Add(new ListFrame(kind, LiOpen: false));
    }

    private static void CloseLi(System.Text.StringBuilder builder, List<ListFrame> stack, int depth)
    {
        builder.Append("</li>");
        stack[depth] = stack[depth] with { LiOpen = false };
    }

    /// <summary>
    /// Pops frames from the deepest level until only depth frames remain, closing an open li before
    /// its ol or ul. A depth of 0 closes everything.
    /// </summary>
    private static void CloseListsDownTo(System.Text.StringBuilder builder, List<ListFrame> stack, int depth)
    {
        while (stack.Count > depth)
        {
            var index = stack.Count - 1;
            if (stack[index].LiOpen)
            {
                CloseLi(builder, stack, index);
            }

            builder.Append(stack[index].Kind == FormatKind.Numbered ? "</ol>" : "</ul>");
            stack.RemoveAt(index);
        }
    }

    /// <summary>
    /// One frame per open list, where the index in the stack is the nesting depth; LiOpen records
    /// whether that list's last li still needs closing.
    /// </summary>
    private readonly record struct ListFrame(FormatKind Kind, bool LiOpen);
}
