/*
 * Drives WorkspaceFrameModel through messages and samples BuildFrame at chosen ticks. Playing
 * sends one layout batch that commits a scene placement at To, together with a linear 1000-tick
 * transition from From to To. A frame at tick t therefore shows the rect t/1000 of the way there.
 * The tests check the interpolated rects, when ShouldAnimate turns false, and how
 * CancelTransitionsMsg snaps a running transition.
 */
using Elvoro.Rendering.Canvas.Composition.FrameModels;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Geometry;
using Xunit;

namespace Elvoro.Tests.Rendering;

public class WorkspaceFrameModelTests
{
    private static readonly Rect From = new(0, 0, 99, 49);
    private static readonly Rect To = new(200, 100, 299, 149);
    /// <summary>
    /// At tick 500 of 1000 each edge has moved halfway: left goes from 0 toward 200 and reaches
    /// 100, bottom goes from 49 toward 149 and reaches 99.
    /// </summary>
    private static readonly Rect Halfway = new(100, 50, 199, 99);

    private static WorkspaceFrameModel Playing(Guid id)
    {
        var model = new WorkspaceFrameModel();
        var recipe = TransitionRecipe.Create(id, From, To, fade: false, startTicks: 0, durationTicks: 1000, CurveKind.Linear);
        model.Handle(new LayoutBatchMsg(
            [new ItemPlacement(id, WorkspacePictureRole.Scene, To, null, 1)], [recipe], 1, new WorkspaceFrameGeometry([], [], [])));
        return model;
    }

    [Fact]
    public void Layout_batch_plays_its_transition_to_the_committed_rect()
    {
        var id = Guid.NewGuid();
        using var model = Playing(id);

        Assert.Equal(From, model.BuildFrame(0).Single().Rect);
        Assert.True(model.ShouldAnimate(500));
        Assert.Equal(Halfway, model.BuildFrame(500).Single().Rect);
        // Ticks past the end of the transition clamp to the committed rect instead of overshooting
        // it.
        Assert.Equal(To, model.BuildFrame(5000).Single().Rect);
        Assert.False(model.ShouldAnimate(5000));
    }

    [Theory]
    [InlineData(SnapMode.ToEnd, false)]
    [InlineData(SnapMode.InPlace, true)]
    public void Cancelled_transition_snaps_by_its_mode(SnapMode mode, bool staysHalfway)
    {
        var id = Guid.NewGuid();
        using var model = Playing(id);
        // The cancel message carries no time, so InPlace keeps the rect of the last frame built,
        // the halfway one at tick 500; ToEnd jumps to the committed To.
        model.BuildFrame(500);

        model.Handle(new CancelTransitionsMsg([id], mode));

        Assert.Equal(0, model.RecipeCount);
        Assert.Equal(staysHalfway ? Halfway : To, model.BuildFrame(600).Single().Rect);
        Assert.False(model.ShouldAnimate(600));
    }
}
