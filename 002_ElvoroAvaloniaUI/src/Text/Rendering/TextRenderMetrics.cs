using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Text.Rendering;

/// Visual metrics for the uniform text renderer.
public static class TextRenderMetrics
{
    public const double IndentWidth = 20.0;
    public const double MarkerGap = 6.0;
    public const string NumberSuffix = ".";
    public const double ParagraphSpacing = 4.0;
    public const double ScrollRevealInset = 28.0;
    public const double FirstLineIndentWidth = 32.0;

    // --- Headings and styled runs --------------------------------------
    public const double NaturalLineHeightFactor = 1.16;
    /// <summary>
    /// 7/3: a title draws at about 2.33 times body size, above any heading scale.
    /// </summary>
    public const double TitleScale = 2.3333333333333335;
    private const double HeadingMaxScale = 1.5;
    private const double HeadingScaleBase = 1.0;
    private const int Heading1Level = 1;
    private const int Heading2Level = 2;
    private const int Heading3Level = 3;

    /// Marker for no heading.
    public const int NoHeadingLevel = 0;
    public const string SceneBreakGlyph = "* * *";

    /// <summary>
    /// Order matters: index 0 is the top level, and deeper levels wrap around.
    /// </summary>
    private static readonly string[] BulletGlyphs = new[] { "•", "◦", "▪" };

    // --- Screenplay routing tags ----------------------------------------
    public const double SceneHeadingScale = 1.05;
    private const double SceneHeadingIndent = 0.0;
    private const double ScreenActionIndent = 0.0;
    private const double DialogueIndent = 60.0;
    private const double ParentheticalIndent = 90.0;
    private const double CharacterIndent = 130.0;
    private const double TransitionIndent = 200.0;

    /// Markup-highlight wash: the span's own highlight color at 35% opacity.
    public const byte HighlightWashAlpha = 90;

    /// Dimming wash: the scrim color at a fixed alpha.
    public const byte AdjustSpanDimAlpha = 60;

    public static Color HighlightWash(Color color)
        => Color.FromArgb(HighlightWashAlpha, color.R, color.G, color.B);

    public static Color AdjustSpanDim(Color scrimColor)
        => Color.FromArgb(AdjustSpanDimAlpha, scrimColor.R, scrimColor.G, scrimColor.B);

    /// Background geometry for a range with the layout's own algorithms:
    /// whole-pixel alignment, sharp corners, and rows optionally extended to
    /// the text area width.
    public static Geometry? BuildBackgroundGeometry(
        TextView? textView, int start, int length, bool extendToFullWidthAtLineEnd = false)
    {
        // Empty or negative ranges draw nothing, so callers get null instead of an empty geometry.
        if (length <= 0)
        {
            return null;
        }

        var builder = new BackgroundGeometryBuilder
        {
            AlignToWholePixels = true,
            CornerRadius = 0,
            ExtendToFullWidthAtLineEnd = extendToFullWidthAtLineEnd,
        };

        builder.AddSegment(textView, new SimpleSegment(start, length));
        return builder.CreateGeometry();
    }

    /// Midpoint of the offset's text-line height in the text view's visual
    /// coordinates; null while the layout is stale or the offset falls
    /// outside the document.
    public static Point? OffsetScreenPoint(TextView? textView, int offset)
    {
        if (textView is not { VisualLinesValid: true } view || view.Document is not { } doc)
        {
            return null;
        }

        // TextLength itself is allowed, so the caret position after the last character still
        // resolves.
        if (offset < 0 || offset > doc.TextLength)
        {
            return null;
        }

        var position = new AvaloniaEdit.TextViewPosition(doc.GetLocation(offset));
        return view.GetVisualPosition(position, VisualYPosition.LineMiddle);
    }

    /// Marker glyph drawn for a bulleted line at an indentation level:
    /// `•` `◦` `▪`, cycling at depth 3.
    public static string BulletGlyph(int indentLevel)
        => BulletGlyphs[Math.Max(0, indentLevel) % BulletGlyphs.Length];

    // --- Heading and styled-run metrics --------------------------------

    /// Scale for a heading level: H1 ×1.5, H2 ×1.25, H3 ×1.167, applied as
    /// size only — hierarchy without a color decision.
    public static double HeadingScale(int headingLevel)
        => headingLevel == NoHeadingLevel ? HeadingScaleBase : HeadingScaleBase + 0.5 / headingLevel;

    /// Navigable structure level of a line: 1–3 from a Heading kind, zero
    /// without one.
    public static int HeadingLevel(IReadOnlyList<FormatKind> kinds)
        => kinds.Contains(FormatKind.Heading1) ? Heading1Level
         : kinds.Contains(FormatKind.Heading2) ? Heading2Level
         : kinds.Contains(FormatKind.Heading3) ? Heading3Level
         : NoHeadingLevel;

    /// Scale a line's styled runs draw at. A title overrides the generic
    /// heading scale with the title ratio; anything else falls through to
    /// [HeadingScale].
    public static double StructuralScale(IReadOnlyList<FormatKind> kinds)
        => kinds.Contains(FormatKind.Title) ? TitleScale : HeadingScale(HeadingLevel(kinds));

    /// Left indent of a screenplay element; other kinds take zero.
    public static double ScreenplayIndent(FormatKind kind)
        => kind switch
        {
            FormatKind.SceneHeading => SceneHeadingIndent,
            FormatKind.ScreenAction => ScreenActionIndent,
            FormatKind.Dialogue => DialogueIndent,
            FormatKind.Parenthetical => ParentheticalIndent,
            FormatKind.Character => CharacterIndent,
            FormatKind.Transition => TransitionIndent,
            _ => 0.0,
        };
}
