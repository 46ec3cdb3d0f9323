/*
 * xUnit checks for text and visual helpers: span healing, clipboard HTML, Fountain and Markdown
 * conversion, colour parsing and contrast, marker colours, connector curve geometry, detail
 * fading, and the mapping of explore cards and review findings to analysis tabs. Each test builds
 * its input inline and asserts on the returned values, so no state is shared between tests.
 */
using Elvoro.Core.Text;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Diagnostics;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Text;
using Xunit;

namespace Elvoro.Tests.Core;

public class TextAndVisualTests
{
    [Fact]
    public void HealDropsOnlyHollowLinkStyleSpans()
    {
        // This span's last two numeric arguments are 0 and 5, which fall inside "Hello world".
        var kept = new LiveSpan(Guid.NewGuid(), SpanTrackKind.Annotation, 0, 5, null, string.Empty);
        // This span's numeric arguments are 3 and 0. Validate reports exactly one problem before
        // Heal, so this span alone counts as hollow.
        var hollow = new LiveSpan(Guid.NewGuid(), SpanTrackKind.Comment, 3, 0, null, string.Empty);
        var set = new SpanSet();
        set.Add(kept);
        set.Add(hollow);

        // Validate is called again after Heal and returns nothing. That shows Heal removes the
        // reported span rather than only hiding it.
        Assert.Single(set.Validate("Hello world"));
        set.Heal("Hello world");

        Assert.Equal([kept.Id], set.Live.Select(span => span.Id));
        Assert.Empty(set.Validate("Hello world"));
    }

    [Fact]
    public void ClipboardHtmlNestsInlineTagsAndColours()
    {
        // The bold run covers all five characters, while the italic and colour runs cover only
        // "<b>" at offsets 2 to 4.
        var html = HtmlClipboardWriter.ToHtml("a <b>",
        [
            new FormatRun(FormatKind.Bold, 0, 5, 0),
            new FormatRun(FormatKind.Italic, 2, 3, 0),
            new FormatRun(FormatKind.TextColor, 2, 3, 0) { ColorHex = "#FF0000" },
        ]);

        // Tracing the runs, bold is split at the colour boundary. The colour span wraps the bold
        // and italic tags, and the literal "<b>" text is HTML-escaped.
        Assert.Equal("<p><b>a </b><span style=\"color:#FF0000\"><b><i>&lt;b&gt;</i></b></span></p>", html);
    }

    [Theory]
    [InlineData(FormatKind.SceneHeading, "INT. HOUSE")]
    [InlineData(FormatKind.Transition, "CUT TO:")]
    public void FountainLeavesABlankLineAfterHeadingsAndTransitions(FormatKind kind, string line) =>
        Assert.Equal(line + "\n\nShe waits.",
            FountainSerializer.ToFountain(line + "\nShe waits.", [new FormatRun(kind, 0, line.Length, 0)]));

    [Fact]
    public void MarkdownBoldInsideItalicLeavesNoStrayAsterisks()
    {
        // The triple asterisks must produce one scene whose text is the bare word.
        var scene = Assert.Single(MarkdownManuscriptImporter.Import("***Run***", "Scene"));

        Assert.Equal("Run", scene.Text);
        // Order() sorts the kinds, so the check passes whatever order the importer emits the two
        // runs in.
        Assert.Equal([FormatKind.Bold, FormatKind.Italic], scene.Runs.Select(run => run.Kind).Order());
    }

    [Fact]
    public void MarkdownTellsALoneHashParagraphFromASceneBreak() =>
        Assert.Equal("\\#\n#", FormatMarkdownSerializer.ToMarkdown("#\n#", [new FormatRun(FormatKind.SceneBreak, 2, 1, 0)]));

    [Theory]
    [InlineData("#FF8000", 255, 128, 0, 255)]
    [InlineData("80FF0000", 255, 0, 0, 128)] // alpha first, as the toolkit writes it
    [InlineData("#F80", 255, 136, 0, 255)]
    public void ColoursParseInEveryWrittenForm(string text, byte r, byte g, byte b, byte a)
    {
        // For the short form, each digit is doubled, so "F80" becomes FF, 88, 00, which is 255,
        // 136, 0.
        Assert.True(RgbaColor.TryParse(text, out var color));
        Assert.Equal(new RgbaColor(a, r, g, b), color);
        // Round trip: whatever ToString writes must parse back to the same colour.
        Assert.Equal(color, RgbaColor.ParseOr(color.ToString(), default));
    }

    [Fact]
    public void MalformedColourFallsBack() =>
        Assert.Equal(RgbaColors.Gray, RgbaColor.ParseOr("#12345", RgbaColors.Gray));

    [Theory]
    [InlineData(255, 255, 255, true)]
    [InlineData(0, 0, 0, false)]
    [InlineData(0x54, 0x28, 0x7F, false)] // the default purple focus body
    public void LabelsContrastWithTheirFill(int r, int g, int b, bool dark) =>
        Assert.Equal(dark, ColorContrastEngine.PrefersDarkText(ColorContrastEngine.RelativeLuminance(r / 255d, g / 255d, b / 255d)));

    [Fact]
    public void MarkerPopKeepsAlphaAndBrightens()
    {
        var popped = MarkerColorPop.Pop(RgbaColor.FromArgb(90, 120, 60, 60));

        Assert.Equal(90, popped.A);
        Assert.True(popped.R > 120);
    }

    [Fact]
    public void ConnectorCurveHitTestAndCullBounds()
    {
        // Control points run from (0,0) to (10.5,0), and the 10.5 shows up as 11 in the expected
        // bounds.
        var curve = new CubicBezier(new PointD(0, 0), new PointD(0, 10), new PointD(10, 10), new PointD(10.5, 0));

        Assert.Equal(new Rect(0, 0, 11, 10), curve.ControlBounds());
        // At t = 0.5 the cubic gives x = (0 + 0 + 30 + 10.5) / 8 = 5.0625 and y = (0 + 30 + 30 +
        // 0) / 8 = 7.5, so (5, 7.5) lies 0.0625 away.
        Assert.True(curve.DistanceToPoint(new PointD(5, 7.5), 24) < 0.1); // the curve's midpoint
        // The point is 12.5 units above the curve's peak at y = 7.5.
        Assert.True(curve.DistanceToPoint(new PointD(5, 20), 24) > 12);
    }

    [Theory]
    [InlineData(1f, 0f)]
    [InlineData(3f, 0.5f)]
    [InlineData(9f, 1f)]
    public void DetailFadesInBetweenItsBounds(float value, float opacity) =>
        Assert.Equal(opacity, LodMath.FadeOpacity(value, 2f, 4f));

    [Theory]
    [InlineData(ExploreCardKind.TagPresence, "Presence")]
    [InlineData(ExploreCardKind.ThreadAcrossTwoEndings, "Arcs ▸ Threads")]
    [InlineData(ExploreCardKind.CompareMostDifferentEndings, "Path ▸ Results")]
    [InlineData(ExploreCardKind.StrongestMetricTurn, "Arcs ▸ Metrics")]
    [InlineData(ExploreCardKind.StrongestCharacterTurn, "Arcs ▸ Fortunes")]
    [InlineData(ExploreCardKind.RelationshipReversal, "Arcs ▸ Relationships")]
    [InlineData(ExploreCardKind.DraftShapeByChapter, "Manuscript ▸ Word Count")]
    public void ExploreCardsLandOnTheirAnalysisTab(ExploreCardKind kind, string destination) =>
        Assert.Equal(destination, AnalyticsDestinationResolver.ForExploreKind(kind).Display);

    [Fact]
    public void DraftStatusMismatchBecomesAManuscriptFinding()
    {
        var scene = Guid.NewGuid();

        // Only the first input both claims words and has a word count of zero, so only it yields a
        // finding. The second has 40 words.
        var finding = Assert.Single(DraftStatusMismatchCalculator.Calculate(
        [
            new DraftStatusMismatchSceneInput(scene, "Opening", "Drafted", StatusClaimsWords: true, WordCount: 0),
            new DraftStatusMismatchSceneInput(Guid.NewGuid(), "Middle", "Drafted", StatusClaimsWords: true, WordCount: 40),
        ]));

        Assert.Equal(ReviewFindingKind.DraftStatusMismatch, finding.Kind);
        Assert.Equal("\"Opening\": marked Drafted, no manuscript words.", finding.Message);
        // A draft-status finding resolves to the same tab as the draft-shape explore card.
        Assert.Equal("Manuscript ▸ Word Count",
            AnalyticsDestinationResolver.ForReviewFinding(finding.Target!.PaneTarget, finding.Kind, finding.Target).Display);
    }
}
