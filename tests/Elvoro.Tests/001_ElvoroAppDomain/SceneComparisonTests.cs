/*
 * Checks that comparing snapshots of a scene and of its deep clone gives no differences. Changing
 * the summary and one beat's description must give a Summary difference and then a Beats
 * difference, labelled "Summary: changed" and "Beats: 1 changed".
 */
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.DomainLogic.Scenes;
using Xunit;

namespace Elvoro.Tests.Scenes;

public class SceneComparisonTests
{
    [Fact]
    public void APotentialDiffersOnlyWhereItsContentDiffers()
    {
        var scene = new SceneData { Title = "Arrival", Summary = "She arrives.", Notes = "Rain." };
        scene.Beats.Add(new BeatData { Title = "Door", Description = "She knocks." });
        scene.Beats.Add(new BeatData { Title = "Hall", Description = "Nobody answers." });
        scene.Draft.Text = "The rain fell.";

        // A copy gets new beat ids, yet compares equal to its source.
        Assert.Empty(Compare(scene, scene.CloneDeep()));

        SceneData potential = scene.CloneDeep();
        potential.Summary = "She never arrives.";
        // Index 1 is the second beat, "Hall".
        potential.Beats.Items[1].Description = "Someone answers.";

        IReadOnlyList<SceneDifference> differences = Compare(scene, potential);
        Assert.Equal([SceneDifferenceCategory.Summary, SceneDifferenceCategory.Beats], differences.Select(d => d.Category));
        Assert.Equal(["Summary: changed", "Beats: 1 changed"], differences.Select(d => d.Label));
    }

    /// <summary>
    /// Both scenes are captured into snapshots first; the comparison works on the snapshots, not on
    /// SceneData directly.
    /// </summary>
    private static IReadOnlyList<SceneDifference> Compare(SceneData current, SceneData alternate) =>
        SceneStructureComparison.Compare(
            SceneComparisonSnapshotFactory.Capture(current),
            SceneComparisonSnapshotFactory.Capture(alternate));
}
