/*
 * Turns annotated text into WordprocessingML for a DOCX export: body paragraphs, runs, and the
 * matching style and numbering parts. EmitProse splits the text into paragraphs and reads each
 * paragraph's structural, list and alignment kinds from the runs. BuildParagraph and
 * BuildParagraphProperties then turn those kinds into paragraph properties, and each inline
 * segment becomes a Run through StyledRun and BuildRun. The style ids and numbering ids written on
 * paragraphs only resolve if the same package also holds the parts made by BuildStyles and
 * BuildNumbering. ExportOptions, when given, scales font sizes and line spacing from the body
 * size; a null options object falls back to the fixed constants.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Export.Docx;

/// <summary>Converts an annotated document span into OpenXML paragraphs, runs, numbering, and styles.</summary>
public sealed class DocxEmitter
{
    /// <summary>Numbering-instance id for bullet list paragraphs.</summary>
    public const int BulletNumberingId = 1;

    /// <summary>Numbering-instance id for numbered list paragraphs.</summary>
    public const int NumberedNumberingId = 2;

    /// <summary>Converts readable document formatting to OpenXML paragraphs and runs.</summary>
    public IReadOnlyList<Paragraph> EmitProse(
        string text,
        IReadOnlyList<FormatRun> runs,
        ExportTextAlignment alignmentOverride = ExportTextAlignment.Preserve,
        ExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(runs);

        // Paragraph ranges cover the whole string; each range's Start/End are absolute offsets
        // into text, and segments are cut from text with them later.
        var paragraphs = FormatRangeMath.EnumerateParagraphs(text, 0, text.Length);
        // Inline runs are filtered once, outside the loop, and every paragraph gets the same list;
        // SegmentInline is given the paragraph bounds to clip them.
        var inlines = runs.Where(static run => FormatKinds.IsInline(run.Kind)).ToList();
        var emitted = new List<Paragraph>(paragraphs.Count);
        foreach (var paragraph in paragraphs)
        {
            // The list kind and nesting depth come from the full run list, not just the inline
            // runs, because list membership is a paragraph-level attribute.
            var (listKind, listIndent) = ParagraphAxes.List(runs, paragraph);
            // The override is resolved before BuildParagraph sees it, so a Center or Right
            // override also turns off the first-line indent for that paragraph.
            emitted.Add(BuildParagraph(
                text,
                paragraph,
                ParagraphAxes.Structural(runs, paragraph),
                listKind,
                listIndent,
                ResolveAlignment(ParagraphAxes.Alignment(runs, paragraph), alignmentOverride),
                inlines,
                options));
        }

        return emitted;
    }

    Paragraph BuildParagraph(
        string text,
        ParagraphRange paragraph,
        FormatKind? structuralKind,
        FormatKind? listKind,
        int listIndent,
        FormatKind? alignment,
        IReadOnlyList<FormatRun> inlineRuns,
        ExportOptions? options)
    {
        // Scene breaks drop the paragraph's own text and alignment and always emit a centred "* *
        // *" line; line spacing from options still applies, but the first-line indent never does.
        if (structuralKind == FormatKind.SceneBreak)
        {
            var sceneBreakProperties = new ParagraphProperties(new Justification { Val = JustificationValues.Center });
            ApplyDocumentParagraphFormatting(sceneBreakProperties, options, false);
            return new Paragraph(sceneBreakProperties, TextRun(SceneBreakGlyph, blockBold: false, blockItalic: false, halfPoints: null));
        }

        // First-line indent applies only to body prose: not to headings, structured kinds,
        // lists, scene breaks, or center/right aligned paragraphs.
        var allowFirstLineIndent = structuralKind is null
                                   && listKind is null
                                   && alignment != FormatKind.AlignCenter
                                   && alignment != FormatKind.AlignRight;

        var properties = BuildParagraphProperties(
            structuralKind,
            listKind,
            listIndent,
            alignment,
            options,
            allowFirstLineIndent);
        // Screenplay block kinds force bold or italic on every run in the paragraph, and scene
        // headings also get an explicit font size.
        var (blockBold, blockItalic, screenplayHpsOverride) = BlockStyle(structuralKind, options);

        var paragraphElement = new Paragraph();
        // BuildParagraphProperties returns null when nothing was set, so plain body paragraphs
        // carry no empty pPr element.
        if (properties is not null)
        {
            paragraphElement.AppendChild(properties);
        }

        // Each segment carries the set of inline kinds active over its span plus optional colours;
        // StyledRun merges these with the block-level bold and italic.
        var segments = FormatSegmentMath.SegmentInline(inlineRuns, paragraph.Start, paragraph.End);
        foreach (var segment in segments)
        {
            paragraphElement.AppendChild(StyledRun(
                text.Substring(segment.Start, segment.Length),
                segment.Kinds,
                blockBold,
                blockItalic,
                screenplayHpsOverride,
                segment.TextColorHex,
                segment.HighlightColorHex));
        }

        // An empty paragraph still gets one empty run, so the block formatting and scene-heading
        // size are written even though there is no text.
        if (segments.Count == 0)
        {
            paragraphElement.AppendChild(StyledRun(string.Empty, [], blockBold, blockItalic, screenplayHpsOverride));
        }

        return paragraphElement;
    }

    /// <summary>
    /// Builds pPr in three independent layers (structural style or indent, list numbering,
    /// justification) and then adds document-wide spacing and indent from options.
    /// </summary>
    static ParagraphProperties? BuildParagraphProperties(
        FormatKind? structuralKind,
        FormatKind? listKind,
        int listIndent,
        FormatKind? alignment,
        ExportOptions? options,
        bool allowFirstLineIndent)
    {
        var properties = new ParagraphProperties();
        switch (structuralKind)
        {
            case FormatKind.Heading1:
            case FormatKind.Heading2:
            case FormatKind.Heading3:
                // Only three heading levels reach prose output, even though BuildStyles defines
                // six heading styles.
                properties.ParagraphStyleId = new ParagraphStyleId { Val = HeadingStyleId(HeadingLevelOf(structuralKind.Value)) };
                break;
            case FormatKind.Title:
                properties.ParagraphStyleId = new ParagraphStyleId { Val = TitleStyleId };
                break;
            default:
                if (structuralKind is not null && FormatKinds.IsScreenplay(structuralKind.Value))
                {
                    // Dialogue maps to 15 * 60 = 900 twips; a screenplay kind with no entry in
                    // ScreenplayTwips gets 0 and no Indentation element.
                    var indent = ScreenplayTwips(structuralKind.Value);
                    if (indent > 0)
                    {
                        properties.Indentation = new Indentation { Left = indent.ToString() };
                    }
                }

                break;
        }

        if (listKind == FormatKind.Bullet)
        {
            // Bullet and numbered paragraphs reference the numbering instances created in
            // BuildNumbering, so both ids must stay in step with it.
            properties.NumberingProperties = ListNumberingProperties(BulletNumberingId, listIndent);
        }
        else if (listKind == FormatKind.Numbered)
        {
            properties.NumberingProperties = ListNumberingProperties(NumberedNumberingId, listIndent);
        }

        if (alignment == FormatKind.AlignCenter)
        {
            properties.Justification = new Justification { Val = JustificationValues.Center };
        }
        else if (alignment == FormatKind.AlignRight)
        {
            properties.Justification = new Justification { Val = JustificationValues.Right };
        }
        else if (alignment == FormatKind.AlignJustify)
        {
            properties.Justification = new Justification { Val = JustificationValues.Both };
        }

        ApplyDocumentParagraphFormatting(properties, options, allowFirstLineIndent);
        // HasChildren is true once any property or spacing element was added; otherwise the caller
        // omits pPr entirely.
        return properties.HasChildren ? properties : null;
    }

    /// <summary>
    /// Returns run-level overrides for screenplay blocks: scene headings are bold with a derived
    /// size, character and transition lines are bold, and parentheticals are italic.
    /// </summary>
    static (bool Bold, bool Italic, int? Screenplay) BlockStyle(FormatKind? kind, ExportOptions? options)
    {
        switch (kind)
        {
            case FormatKind.SceneHeading:
                // With default options this yields 25 half-points; with a 12pt body it is round(24
                // * 1.05) = 25.
                return (true, false, SceneHeadingHalfPointsFor(options));
            case FormatKind.Character:
            case FormatKind.Transition:
                return (true, false, null);
            case FormatKind.Parenthetical:
                return (false, true, null);
            default:
                return (false, false, null);
        }
    }

    /// <summary>Builds a complete heading paragraph using a heading style, with optional alignment override.</summary>
    public Paragraph HeadingParagraph(int depth, string name, ExportTextAlignment alignmentOverride = ExportTextAlignment.Preserve, ExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        var headingHalfPoints = HeadingHalfPointsFor(options);
        // The depth is clamped to the number of defined heading styles, so depth 0 becomes
        // Heading1 and depth 9 becomes Heading6, and every id written matches a style from
        // BuildStyles.
        var clampedDepth = Math.Clamp(depth, 1, headingHalfPoints.Length);
        var properties = new ParagraphProperties(new ParagraphStyleId { Val = HeadingStyleId(clampedDepth) });
        ApplyAlignment(properties, alignmentOverride);
        // Headings never receive a first-line indent, only the document line spacing.
        ApplyDocumentParagraphFormatting(properties, options, false);
        return new Paragraph(properties, TextRun(name, blockBold: false, blockItalic: false, halfPoints: null));
    }

    /// <summary>Builds a bold body paragraph using direct run formatting, with optional alignment override.</summary>
    public Paragraph BoldLineParagraph(string text, ExportTextAlignment alignmentOverride = ExportTextAlignment.Preserve, ExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        return LineParagraph(text, blockBold: true, blockItalic: false, alignmentOverride, options, allowFirstLineIndent: false);
    }

    /// <summary>Builds an italic body paragraph using direct run formatting, with optional alignment override.</summary>
    public Paragraph ItalicLineParagraph(string text, ExportTextAlignment alignmentOverride = ExportTextAlignment.Preserve, ExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        return LineParagraph(text, blockBold: false, blockItalic: true, alignmentOverride, options, allowFirstLineIndent: false);
    }

    /// <summary>Builds body paragraphs from plain text, preserving surrounding whitespace; italic sets direct italic run formatting.</summary>
    public IReadOnlyList<Paragraph> PlainParagraphs(string text, ExportTextAlignment alignmentOverride = ExportTextAlignment.Preserve, ExportOptions? options = null, bool allowFirstLineIndent = true, bool italic = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Windows line endings are normalised first, so "a\r\nb\n" gives three paragraphs: "a",
        // "b", and an empty last one. A lone '\r' stays in the text.
        return text.Replace("\r\n", "\n").Split('\n')
            .Select(line => LineParagraph(line, blockBold: false, blockItalic: italic, alignmentOverride, options, allowFirstLineIndent))
            .ToList();
    }

    /// <summary>Builds Word styles for body text, the title style, and Heading 1 through Heading 6.</summary>
    public Styles BuildStyles(ExportOptions? options = null)
    {
        var bodyHalfPoints = BodyHalfPointsFor(options);
        var headingHalfPoints = HeadingHalfPointsFor(options);

        var normalRunProperties = new RunPropertiesBaseStyle();
        ApplyFontFamily(normalRunProperties, options);
        normalRunProperties.AppendChild(new FontSize { Val = bodyHalfPoints.ToString() });
        var styles = new Styles(
            new DocDefaults(new RunPropertiesDefault(normalRunProperties)),
            new Style(new StyleName { Val = "Normal" })
            {
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true,
            });

        var titleRunProperties = new StyleRunProperties();
        ApplyFontFamily(titleRunProperties, options);
        titleRunProperties.AppendChild(new FontSize { Val = TitleHalfPoints.ToString() });
        styles.AppendChild(new Style(
            new StyleName { Val = TitleStyleId },
            new BasedOn { Val = "Normal" },
            titleRunProperties)
        {
            Type = StyleValues.Paragraph,
            StyleId = TitleStyleId,
        });

        for (var depth = 1; depth <= headingHalfPoints.Length; depth++)
        {
            var runProperties = new StyleRunProperties();
            ApplyFontFamily(runProperties, options);
            runProperties.AppendChild(new Bold());
            runProperties.AppendChild(new FontSize { Val = headingHalfPoints[depth - 1].ToString() });
            styles.AppendChild(new Style(
                new StyleName { Val = $"heading {depth}" },
                new BasedOn { Val = "Normal" },
                runProperties)
            {
                Type = StyleValues.Paragraph,
                StyleId = HeadingStyleId(depth),
            });
        }

        return styles;
    }

    /// <summary>
    /// Creates two abstract list definitions and one numbering instance for each, linking bullet
    /// instance 1 to abstract 0 and numbered instance 2 to abstract 1.
    /// </summary>
    public Numbering BuildNumbering()
    {
        var numbering = new Numbering();
        numbering.AppendChild(BuildAbstractNum(BulletAbstractId, bullet: true));
        numbering.AppendChild(BuildAbstractNum(NumberedAbstractId, bullet: false));
        numbering.AppendChild(new NumberingInstance(new AbstractNumId { Val = BulletAbstractId }) { NumberID = BulletNumberingId });
        numbering.AppendChild(new NumberingInstance(new AbstractNumId { Val = NumberedAbstractId }) { NumberID = NumberedNumberingId });
        return numbering;
    }

    // ---- Paragraph construction ----

    static Paragraph LineParagraph(string text, bool blockBold, bool blockItalic, ExportTextAlignment alignmentOverride, ExportOptions? options, bool allowFirstLineIndent)
    {
        var paragraph = new Paragraph();
        var properties = new ParagraphProperties();
        ApplyAlignment(properties, alignmentOverride);
        // A first-line indent is allowed for left, justify and preserve overrides but not for
        // centred or right-aligned lines.
        ApplyDocumentParagraphFormatting(properties, options, allowFirstLineIndent && alignmentOverride is not ExportTextAlignment.Center and not ExportTextAlignment.Right);
        if (properties.HasChildren)
        {
            paragraph.AppendChild(properties);
        }

        paragraph.AppendChild(TextRun(text, blockBold, blockItalic, null));
        return paragraph;
    }

    /// <summary>A run with the block's bold/italic plus the inline overlay derived from <paramref name="kinds"/>.</summary>
    static Run StyledRun(string text, IReadOnlyList<FormatKind> kinds, bool blockBold, bool blockItalic, int? halfPoints, string? textColorHex = null, string? highlightColorHex = null)
    {
        // Block formatting can only add bold or italic; an inline kind cannot switch off bold that
        // the block already forces.
        var bold = blockBold || kinds.Contains(FormatKind.Bold);
        var italic = blockItalic || kinds.Contains(FormatKind.Italic);
        var underline = kinds.Contains(FormatKind.Underline);
        var strike = kinds.Contains(FormatKind.Strikethrough);
        return BuildRun(text, bold, italic, underline, strike, halfPoints, textColorHex, highlightColorHex);
    }

    static Run TextRun(string text, bool blockBold, bool blockItalic, int? halfPoints)
    {
        return BuildRun(text, blockBold, blockItalic, underline: false, strike: false, halfPoints);
    }

    /// <summary>
    /// Each formatting element is appended only when it is requested, so a run with no formatting
    /// carries no rPr element at all.
    /// </summary>
    static Run BuildRun(string text, bool bold, bool italic, bool underline, bool strike, int? halfPoints, string? textColorHex = null, string? highlightColorHex = null)
    {
        var runProperties = new RunProperties();
        if (bold)
        {
            runProperties.AppendChild(new Bold());
        }

        if (italic)
        {
            runProperties.AppendChild(new Italic());
        }

        if (underline)
        {
            runProperties.AppendChild(new Underline { Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.Single });
        }

        if (strike)
        {
            runProperties.AppendChild(new Strike());
        }

        if (halfPoints is { } size)
        {
            runProperties.AppendChild(new FontSize { Val = size.ToString() });
        }

        if (textColorHex is not null)
        {
            // A leading '#' is removed because OpenXML colour values are bare hex, so "#FF0000" is
            // written as "FF0000".
            runProperties.AppendChild(new Color { Val = textColorHex.TrimStart('#') });
        }

        if (highlightColorHex is not null)
        {
            // Highlight is written as clear-pattern shading with a fill colour, which paints the
            // run background with an arbitrary hex colour.
            runProperties.AppendChild(new Shading
            {
                Val = ShadingPatternValues.Clear,
                Fill = highlightColorHex.TrimStart('#'),
            });
        }

        var run = new Run();
        if (runProperties.HasChildren)
        {
            run.AppendChild(runProperties);
        }

        // Preserve keeps leading and trailing spaces in the text, which XML whitespace handling
        // would otherwise drop.
        run.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return run;
    }

    // ---- Block mappings ----

    static string HeadingStyleId(int level) => $"Heading{level}";

    /// <summary>
    /// Any kind other than the three headings falls back to level 1; callers only pass Heading1 to
    /// Heading3.
    /// </summary>
    static int HeadingLevelOf(FormatKind kind) => kind switch
    {
        FormatKind.Heading1 => 1,
        FormatKind.Heading2 => 2,
        FormatKind.Heading3 => 3,
        _ => 1,
    };

    /// <summary>Fountain-style indents (twips) for screenplay elements.</summary>
    static int ScreenplayTwips(FormatKind kind) => kind switch
    {
        FormatKind.Dialogue => DipToTwips * (int)DialogueDip,
        FormatKind.Parenthetical => DipToTwips * (int)ParentheticalDip,
        FormatKind.Character => DipToTwips * (int)CharacterDip,
        FormatKind.Transition => DipToTwips * (int)TransitionDip,
        _ => 0,
    };

    /// <summary>
    /// Preserve and unknown values keep the source alignment, while Left returns null, which writes
    /// no Justification and so uses Word's default left alignment.
    /// </summary>
    static FormatKind? ResolveAlignment(FormatKind? sourceAlignment, ExportTextAlignment alignmentOverride)
    {
        return alignmentOverride switch
        {
            ExportTextAlignment.Preserve => sourceAlignment,
            ExportTextAlignment.Left => null,
            ExportTextAlignment.Center => FormatKind.AlignCenter,
            ExportTextAlignment.Right => FormatKind.AlignRight,
            ExportTextAlignment.Justify => FormatKind.AlignJustify,
            _ => sourceAlignment,
        };
    }

    static void ApplyAlignment(ParagraphProperties properties, ExportTextAlignment alignmentOverride)
    {
        // Single-line builders have no source alignment, so Preserve and Left both leave
        // justification unset here.
        var alignment = ResolveAlignment(null, alignmentOverride);
        if (alignment == FormatKind.AlignCenter)
        {
            properties.Justification = new Justification { Val = JustificationValues.Center };
        }
        else if (alignment == FormatKind.AlignRight)
        {
            properties.Justification = new Justification { Val = JustificationValues.Right };
        }
        else if (alignment == FormatKind.AlignJustify)
        {
            properties.Justification = new Justification { Val = JustificationValues.Both };
        }
    }

    static void ApplyDocumentParagraphFormatting(ParagraphProperties properties, ExportOptions? options, bool allowFirstLineIndent)
    {
        // A spacing of 1.0 (within 0.001) writes nothing; 1.5 becomes 360 twips, because the Auto
        // rule measures line height in 240ths of a line.
        if (LineSpacingTwipsFor(options) is { } lineSpacingTwips)
        {
            properties.SpacingBetweenLines = new SpacingBetweenLines
            {
                Line = lineSpacingTwips.ToString(),
                LineRule = LineSpacingRuleValues.Auto,
            };
        }

        // The indent is added only when options ask for it and no other indentation, such as a
        // screenplay indent, is already set.
        if (allowFirstLineIndent && options?.DocumentFirstLineIndent == true
                                 && properties.Indentation is null)
        {
            properties.Indentation = new Indentation { FirstLine = FirstLineIndentTwips.ToString() };
        }
    }

    static void ApplyFontFamily(OpenXmlCompositeElement properties, ExportOptions? options)
    {
        // With no font family, no RunFonts element is written and Word's default font applies.
        if (string.IsNullOrWhiteSpace(options?.DocumentFontFamily))
        {
            return;
        }

        // The same family is set for all four script slots, so ASCII, high-ANSI, East Asian and
        // complex-script text all use one font.
        properties.AppendChild(new RunFonts
        {
            Ascii = options!.DocumentFontFamily,
            HighAnsi = options!.DocumentFontFamily,
            EastAsia = options!.DocumentFontFamily,
            ComplexScript = options!.DocumentFontFamily,
        });
    }

    /// <summary>Nine list levels: bullets cycle glyphs; numbered levels use the format `%n.`.</summary>
    static AbstractNum BuildAbstractNum(int abstractId, bool bullet)
    {
        // Builds nine levels that differ only in indent and marker: bullet levels reuse the three
        // glyphs in turn, so level 3 uses the first glyph again.
        var abstractNum = new AbstractNum { AbstractNumberId = abstractId };
        abstractNum.AppendChild(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel });
        for (var ilvl = 0; ilvl < ListLevelCount; ilvl++)
        {
            // The left indent grows by 720 twips per level (level 0 is 720, level 2 is 2160), and
            // every level hangs 360 twips.
            var left = ListLevelTwips * (ilvl + 1);
            abstractNum.AppendChild(new Level(
                new StartNumberingValue { Val = 1 },
                new NumberingFormat { Val = bullet ? NumberFormatValues.Bullet : NumberFormatValues.Decimal },
                new LevelText { Val = bullet ? BulletGlyphs[ilvl % BulletGlyphs.Length] : $"%{ilvl + 1}." },
                new LevelJustification { Val = LevelJustificationValues.Left },
                new PreviousParagraphProperties(new Indentation { Left = left.ToString(), Hanging = ListHangingTwips.ToString() }))
            {
                LevelIndex = ilvl,
            });
        }

        return abstractNum;
    }

    static NumberingProperties ListNumberingProperties(int numberingId, int indent)
    {
        // Nesting depth is clamped to the nine defined levels, so a depth of 12 uses level 8 and a
        // negative depth uses level 0.
        var clampedIndent = Math.Clamp(indent, 0, ListLevelCount - 1);
        return new NumberingProperties(
            new NumberingLevelReference { Val = clampedIndent },
            new NumberingId { Val = numberingId });
    }

    // Units: 15 twips = 1 DIP.
    const int DipToTwips = 15;
    /// <summary>
    /// Screenplay indents are expressed in DIPs and turned into twips by ScreenplayTwips; the
    /// double values are truncated to int before multiplying.
    /// </summary>
    const double DialogueDip = 60d;
    const double ParentheticalDip = 90d;
    const double CharacterDip = 130d;
    const double TransitionDip = 200d;
    /// <summary>
    /// Font sizes in OpenXML are half-points, so 24 is 12pt and the title's 56 is 28pt.
    /// </summary>
    const int BodyHalfPoints = 24;
    /// <summary>Heading sizes (half-points) for Heading 1..6, a step above the body size.</summary>
    static readonly int[] HeadingHalfPoints = [36, 30, 28, 26, 26, 26];
    /// <summary>
    /// The title size is fixed and does not scale with the document font size option.
    /// </summary>
    const int TitleHalfPoints = 56;
    const string TitleStyleId = "Title";
    const int SceneHeadingHalfPoints = 25;
    /// <summary>
    /// 720 twips is half an inch; the same value is used for one list nesting step.
    /// </summary>
    const int FirstLineIndentTwips = 720;

    const string SceneBreakGlyph = "* * *";

    const int BulletAbstractId = 0;
    const int NumberedAbstractId = 1;
    const int ListLevelCount = 9;
    const int ListLevelTwips = 720;
    const int ListHangingTwips = 360;
    static readonly string[] BulletGlyphs = ["•", "◦", "▪"];

    /// <summary>
    /// Math.Round uses banker's rounding here, so a 12.25pt font gives 24.5, rounded to 24; the
    /// result is clamped to 16..144 half-points (8pt to 72pt).
    /// </summary>
    static int BodyHalfPointsFor(ExportOptions? options) =>
        options is null
            ? BodyHalfPoints
            : Math.Clamp((int)Math.Round(options.DocumentFontSize * 2d), 16, 144);

    /// <summary>
    /// Without options the fixed table is returned; with options each level scales from the body
    /// size, and a 12pt body reproduces the table: 36, 30, 28, 26, 26, 26.
    /// </summary>
    static int[] HeadingHalfPointsFor(ExportOptions? options)
    {
        if (options is null)
        {
            return HeadingHalfPoints;
        }

        // Math.Max keeps every heading at least as large as body text; a 16 half-point body gives
        // 24, 20, 19, 17, 17, 17.
        var body = BodyHalfPointsFor(options);
        return
        [
            Math.Max(body, (int)Math.Round(body * 1.5)),
            Math.Max(body, (int)Math.Round(body * 1.25)),
            Math.Max(body, (int)Math.Round(body * 1.167)),
            Math.Max(body, (int)Math.Round(body * 1.083)),
            Math.Max(body, (int)Math.Round(body * 1.083)),
            Math.Max(body, (int)Math.Round(body * 1.083)),
        ];
    }

    /// <summary>
    /// Scene headings sit about five percent above body size, never below it; a 16 half-point body
    /// gives round(16.8) = 17.
    /// </summary>
    static int SceneHeadingHalfPointsFor(ExportOptions? options) =>
        options is null
            ? SceneHeadingHalfPoints
            : Math.Max(BodyHalfPointsFor(options), (int)Math.Round(BodyHalfPointsFor(options) * 1.05));

    /// <summary>
    /// Null options or single spacing write no spacing element; other values are clamped to
    /// 0.75..3.0 lines, so 5.0 becomes 720 twips and 0.5 becomes 180.
    /// </summary>
    static int? LineSpacingTwipsFor(ExportOptions? options) =>
        options is null || Math.Abs(options.DocumentLineSpacing - 1d) < 0.001
            ? null
            : (int)Math.Round(Math.Clamp(options.DocumentLineSpacing, 0.75, 3.0) * 240d);
}
