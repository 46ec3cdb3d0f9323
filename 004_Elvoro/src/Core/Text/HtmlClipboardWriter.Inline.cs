using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

public static partial class HtmlClipboardWriter
{
    /// <summary>
    /// The paragraph's text with its inline formatting as tags, one stretch per inline segment:
    /// colours go on a wrapping &lt;span&gt; style, the toggle kinds open in
    /// <see cref="InlineTagOrder"/> and close in reverse, so the tags always nest.
    /// </summary>
    private static string RenderInline(string text, ParagraphRange paragraph, IReadOnlyList<FormatRun> inlineRuns)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var segment in FormatSegmentMath.SegmentInline(inlineRuns, paragraph.Start, paragraph.End))
        {
            var tags = InlineTagOrder.Where(segment.Kinds.Contains).ToList();
            var colorStyle = ColorStyleAttribute(segment.TextColorHex, segment.HighlightColorHex);

            if (colorStyle.Length > 0)
                builder.Append("<span").Append(colorStyle).Append('>');
            foreach (var kind in tags)
                builder.Append(OpenTag(kind));

            builder.Append(EscapeHtml(text.Substring(segment.Start, segment.Length)));

            for (int i = tags.Count - 1; i >= 0; i--)
                builder.Append(CloseTag(tags[i]));
            if (colorStyle.Length > 0)
                builder.Append("</span>");
        }
        return builder.ToString();
    }
}
