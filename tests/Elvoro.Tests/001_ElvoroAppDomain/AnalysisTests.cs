/*
 * Builds a three-scene project from imported text and tags the second scene's one beat with a
 * registered character tag. It then checks what AnalysisService reports under the unfiltered
 * filter: the story order of the scenes, one tag frequency and the word count of each scene. A
 * filter whose set of required scene ids is empty gives no scenes, so an empty set restricts
 * everything rather than lifting the restriction.
 */
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Xunit;

namespace Elvoro.Tests.Analysis;

public class AnalysisTests
{
    [Fact]
    public void AnalysesReadTheScenesInStoryOrderWithTheirBeatTags()
    {
        ProjectManager project = ManuscriptProjectFactory.Create(new MutationEvents(),
        [
            new ManuscriptImportScene("One", "First words here.", []),
            new ManuscriptImportScene("Two", "Second.", []),
            new ManuscriptImportScene("Three", "Third scene text.", []),
        ]);
        var library = project.LibraryManager;
        var hero = new CharacterTag(library.Registry.Types.Items.First(type => type.Id == DefaultTagTypes.Character.Id)) { Name = "Hero" };
        library.Registry.RegisterTag(hero);
        IReadOnlyList<SceneData> story = SceneTreeTraversal.Scenes(library.StoryScenePosition);
        var beat = new BeatData();
        beat.Tags.Add(hero);
        // The second scene in story order, "Two", gets the tagged beat, so the frequency expected
        // below is one scene for the hero tag.
        story[1].Beats.Add(beat);
        var service = new AnalysisService(library);

        Assert.Equal(["One", "Two", "Three"], service.OrderedScenes(AnalysisFilter.Unfiltered).Select(scene => scene.Title));
        var frequency = Assert.Single(service.TagFrequencies(AnalysisFilter.Unfiltered));
        Assert.Equal((hero.Id.Value, 1), (frequency.Tag.TagId, frequency.SceneCount));
        // The expected counts match the space-separated words of each text: "First words here." is
        // 3, "Second." is 1 and "Third scene text." is 3.
        Assert.Equal([3, 1, 3], service.SceneWordCounts(AnalysisFilter.Unfiltered).Select(count => count.WordCount));
        Assert.Empty(service.OrderedScenes(AnalysisFilter.Unfiltered with { RequiredSceneDataIds = new HashSet<Elvoro.Core.Ids.SceneId>() }));
    }
}
