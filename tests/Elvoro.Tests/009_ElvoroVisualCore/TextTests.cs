/*
 * Unit tests for the text helpers: counting words, sorting format kinds into categories, clipping
 * format runs to a window, and cutting a range into segments at run edges. Each test passes fixed
 * input and compares the result with exact expected values.
 */
using Elvoro.VisualCore.Text;
using Xunit;

namespace Elvoro.Tests.VisualCore;

public class TextTests
{
    [Theory]
    [InlineData("", 0)]
    [InlineData("  \n\t ", 0)]
    [InlineData("One  two\nthree\tfour ", 4)]
    public void WordCounterSplitsOnAnyWhitespace(string text, int words)
        => Assert.Equal(words, WordCounter.Count(text));

    [Theory]
    [InlineData(FormatKind.Strikethrough, true, false, false)]
    [InlineData(FormatKind.Highlight, false, false, false)]
    [InlineData(FormatKind.Transition, false, true, true)]
    [InlineData(FormatKind.SceneBreak, false, true, false)]
    [InlineData(FormatKind.Numbered, false, false, false)]
    [InlineData(FormatKind.AlignJustify, false, false, false)]
    public void FormatKindsSortEveryKindOntoItsAxis(FormatKind kind, bool toggle, bool structural, bool screenplay)
    {
        Assert.Equal(toggle, FormatKinds.IsToggleInline(kind));
        Assert.Equal(structural, FormatKinds.IsStructuralParagraph(kind));
        Assert.Equal(screenplay, FormatKinds.IsScreenplay(kind));
        // XOR demands that each kind is exactly one of inline or paragraph, never both and never
        // neither.
        Assert.True(FormatKinds.IsInline(kind) ^ FormatKinds.IsParagraph(kind));
    }

    [Fact]
    public void ClipAndRebaseCutsRunsToTheRangeAndKeepsEmptyParagraphMarkers()
    {
        FormatRun[] runs =
        [
            new(FormatKind.Bold, 2, 10, 0),
            new(FormatKind.Heading1, 8, 0, 0),
            new(FormatKind.Italic, 20, 5, 0),
            new(FormatKind.Bold, 9, 0, 0),
        ];

        // The expected values match a window from 5 to 10: Bold 2–12 is trimmed to a five-wide run
        // at 0, Heading1 moves from 8 to 3, and Italic at 20 falls outside. The zero-length Bold
        // at 9 is dropped, while the zero-length Heading1 is kept.
        var clipped = FormatRunRangeMath.ClipAndRebase(runs, 10, 5);

        Assert.Equal([new FormatRun(FormatKind.Bold, 0, 5, 0), new FormatRun(FormatKind.Heading1, 3, 0, 0)], clipped);
    }

    [Fact]
    public void SegmentInlineSplitsAtEveryRunEdgeAndCarriesColours()
    {
        FormatRun[] runs =
        [
            new(FormatKind.Bold, 0, 5, 0),
            new(FormatKind.Italic, 3, 5, 0),
            new(FormatKind.TextColor, 3, 2, 0) { ColorHex = "#FF0000" },
            new(FormatKind.Heading2, 0, 8, 0),
        ];

        var segments = FormatSegmentMath.SegmentInline(runs, 0, 10);

        // The edges 0, 3, 5 and 8 come from Bold (0–5), Italic (3–8) and TextColor (3–5), and the
        // window end adds 10. Heading2 spans 0–8 but adds no edge of its own.
        Assert.Equal([(0, 3), (3, 5), (5, 8), (8, 10)], segments.Select(s => (s.Start, s.End)));
        // Kinds follow the run order, and the paragraph kind Heading2 never appears among inline
        // kinds.
        Assert.Equal([FormatKind.Bold, FormatKind.Italic, FormatKind.TextColor], segments[1].Kinds);
        Assert.Equal("#FF0000", segments[1].TextColorHex);
        Assert.Empty(segments[3].Kinds);
    }
}
