/*
 * Checks the focus-graph rules in VisualCore. Fork builds a valid graph: a root that forks into
 * two choice branches reaching timeline end 20, plus any extra edges a test passes in. The tests
 * run this graph through RootedFocusGraphValidator and FocusGraphIssueDescriber, step through it
 * with StoryWalkSession, and score options with FocusDecisionFilter. The last theory maps file
 * extensions to manuscript import formats.
 */
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Guidance;
using Xunit;

namespace Elvoro.Tests.VisualCore;

public class GraphTests
{
    private static readonly Guid Root = Guid.Parse("00000000-0000-4000-8000-000000000001");
    private static readonly Guid Left = Guid.Parse("00000000-0000-4000-8000-000000000002");
    private static readonly Guid Right = Guid.Parse("00000000-0000-4000-8000-000000000003");

    /// <summary>A root of length 10 that forks into two endings reaching the timeline end (20).</summary>
    private static RootedFocusGraph Fork(params FocusGraphEdge[] extraEdges) => new(
        Root,
        20,
        [
            new FocusGraphNode(Root, 0, 10),
            new FocusGraphNode(Left, 10, 10, IsChoice: true, ForkSourceId: Root),
            new FocusGraphNode(Right, 10, 10, IsChoice: true, ForkSourceId: Root),
        ],
        [new FocusGraphEdge(Root, Left), new FocusGraphEdge(Root, Right), .. extraEdges]);

    [Fact]
    public void ValidatorReportsBrokenConnectionsUnderTheCodesTheDescriberNames()
    {
        var missing = Guid.NewGuid();
        // One edge starts at an unknown focus. The other merges into Left at offset 10, equal to
        // Left's length of 10, which lies outside it. The issues come back in edge order.
        var result = RootedFocusGraphValidator.Validate(Fork(
            new FocusGraphEdge(missing, Left), new FocusGraphEdge(Root, Left, MergeOffset: 10)));

        Assert.False(result.IsValid);
        Assert.Equal(
            [FocusGraphIssueCode.UnknownConnectionSource, FocusGraphIssueCode.MergePointOutsideTargetFocus],
            result.Issues.Select(issue => issue.Code));
        // Describe joins the issue texts with "; " in issue order.
        Assert.Equal(
            "A connection would start from a missing focus; A connection's merge point would lie outside its target focus",
            FocusGraphIssueDescriber.Describe(result.Issues));
    }

    [Fact]
    public void ValidatorSeparatesAnUnnamedRootFromAnUnknownOne()
    {
        var graph = Fork();
        Assert.True(RootedFocusGraphValidator.Validate(graph).IsValid);
        // A null root reports MissingRoot, while a root id that is not among the nodes reports
        // UnknownRoot.
        Assert.Contains(RootedFocusGraphValidator.Validate(new RootedFocusGraph(null, 20, graph.Nodes, graph.Edges)).Issues,
            issue => issue.Code == FocusGraphIssueCode.MissingRoot);
        Assert.Contains(RootedFocusGraphValidator.Validate(new RootedFocusGraph(Guid.NewGuid(), 20, graph.Nodes, graph.Edges)).Issues,
            issue => issue.Code == FocusGraphIssueCode.UnknownRoot);
    }

    [Fact]
    public void StoryWalkStopsAtTheForkThenEndsOnTheChosenBranch()
    {
        var walk = new StoryWalkSession(Fork());
        while (walk.Stage == StoryWalkStage.Focus) walk.AdvanceFocus();

        Assert.Equal(StoryWalkStage.Fork, walk.Stage);
        // Sorted before comparing because the option order is not fixed.
        Assert.Equal([Left, Right], walk.ForkOptionFocusIds.Order());
        walk.Choose(Left);
        while (walk.Stage == StoryWalkStage.Focus) walk.AdvanceFocus();
        Assert.Equal(StoryWalkStage.Ending, walk.Stage);
    }

    [Fact]
    public void DecisionFilterMarksPickedAndRuledOutOptions()
    {
        // Picking Left rules out Right, its sibling under the same fork, and records Left as the
        // pick that blocks it. With no picks, Right stays Available.
        var verdicts = FocusDecisionFilter.Evaluate(Fork(), [Left]).VerdictByOptionFocusId;

        Assert.Equal(FocusOptionState.Picked, verdicts[Left].State);
        Assert.Equal(FocusOptionState.RuledOut, verdicts[Right].State);
        Assert.Equal(Left, verdicts[Right].BlockedByPickFocusId);
        Assert.Equal(FocusOptionState.Available, FocusDecisionFilter.Evaluate(Fork(), []).VerdictByOptionFocusId[Right].State);
    }

    [Theory]
    [InlineData(".DOCX", ManuscriptImportFormat.Word)]
    [InlineData(".markdown", ManuscriptImportFormat.Markdown)]
    [InlineData(".scriv", ManuscriptImportFormat.Scrivener)]
    [InlineData(".rtf", null)]
    public void ImportFormatFollowsTheFileExtension(string extension, ManuscriptImportFormat? expected)
    {
        // Matching ignores case (.DOCX), an unsupported extension gives null, and every supported
        // format has at least one rule.
        Assert.Equal(expected, ManuscriptImportRules.FromFileExtension(extension));
        if (expected is { } format) Assert.NotEmpty(ManuscriptImportRules.RulesFor(format));
    }
}
