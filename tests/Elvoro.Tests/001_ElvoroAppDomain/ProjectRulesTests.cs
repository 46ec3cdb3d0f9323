/*
 * Checks project-level domain rules through the public managers: starter templates, undo and redo
 * ordering across two command histories, quarantine after a faulting command, workspace
 * reordering, trait whitelist removal and re-imported beta feedback. Each test builds its own
 * project or managers from a fresh MutationEvents, so tests share no state. Two private commands
 * drive the command tests. SetTitle saves the previous title when it executes and puts it back
 * when it is undone. Faulting always throws from its execute step.
 */
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Xunit;

namespace Elvoro.Tests.Project;

public class ProjectRulesTests
{
    /// <summary>
    /// Blank starts with no example character and every other template starts with exactly one,
    /// while all templates must register every built-in tag type.
    /// </summary>
    [Theory]
    [InlineData(ProjectTemplate.Blank, 0)]
    [InlineData(ProjectTemplate.Novel, 1)]
    [InlineData(ProjectTemplate.Screenplay, 1)]
    [InlineData(ProjectTemplate.Rpg, 1)]
    public void EveryTemplateStartsWithTheBuiltInTagTypes(ProjectTemplate template, int exampleCharacters)
    {
        ProjectManager project = ProjectManager.CreateWithStarterContent(new MutationEvents(), template);
        var registry = project.LibraryManager.Registry;

        foreach (TagType builtIn in DefaultTagTypes.All)
            Assert.Contains(registry.Types.Items, type => type.Id == builtIn.Id);
        // Only tags whose type id matches the built-in character type are counted, and the
        // expected count comes from the theory row.
        List<BaseTag> characters = registry.Tags.Items.Where(tag => tag.Type.Id == DefaultTagTypes.Character.Id).ToList();
        Assert.Equal(exampleCharacters, characters.Count);
        // The example character fills its curated fields in the curated order.
        if (exampleCharacters > 0)
            Assert.False(string.IsNullOrWhiteSpace(characters[0].TraitFolder.GetAllTraits()
                .First(trait => trait.Key.Id == CuratedTraitFieldOrder.Character[0].Id).DisplayText));
    }

    [Fact]
    public void UndoAndRedoFollowTheSharedSequenceAcrossHistories()
    {
        var events = new MutationEvents();
        var quarantine = new ProjectQuarantine();
        // Both managers share one event source and one quarantine, so the library and canvas
        // histories belong to the same project and their sequences can be compared.
        var library = new CommandManager(events, quarantine);
        var canvas = new CommandManager(events, quarantine);
        var scene = new SceneData();

        // The library runs first and the canvas second, so the canvas holds the newer undo.
        // Undoing the canvas restores "First", and undoing the library then restores the initial
        // empty title.
        library.Execute(new SetTitle(scene, "First"));
        canvas.Execute(new SetTitle(scene, "Second"));

        Assert.True(CommandManager.IsMoreRecent(canvas.NextUndoSequence, library.NextUndoSequence));
        Assert.True(canvas.Undo().Success);
        Assert.Equal("First", scene.Title);
        Assert.True(library.Undo().Success);
        Assert.Equal(string.Empty, scene.Title);
        // After both undos, the library's redo is the earlier of the two, so it is the one redone
        // and it brings back "First".
        Assert.True(CommandManager.IsEarlier(library.NextRedoSequence, canvas.NextRedoSequence));
        Assert.True(library.Redo().Success);
        Assert.Equal("First", scene.Title);
        // A new command drops what was left to redo.
        library.Execute(new SetTitle(scene, "Third"));
        Assert.False(library.CanRedo);
        // The library history holds the redone "First" command and the new "Third" one, and both
        // are listed by their DisplayLabel.
        Assert.Equal(["Set title", "Set title"], library.UndoHistory);
    }

    [Fact]
    public void AFaultingCommandQuarantinesTheProject()
    {
        var quarantine = new ProjectQuarantine();
        var manager = new CommandManager(new MutationEvents(), quarantine);

        // The throwing execute step does not escape Execute. It comes back as a failed result, and
        // the shared quarantine is marked.
        CommandResult result = manager.Execute(new Faulting());

        Assert.False(result.Success);
        Assert.True(quarantine.IsQuarantined);
        // Once the project is quarantined, the same manager refuses even a command that has real
        // work to do.
        Assert.False(manager.Execute(new SetTitle(new SceneData(), "Refused")).Success);
    }

    [Fact]
    public void MovingTheActiveFirstWorkspaceKeepsItActive()
    {
        ProjectManager project = ProjectManager.CreateWithStarterContent(new MutationEvents(), ProjectTemplate.Novel);
        ProjectWorkspace first = project.ActiveWorkspace;
        project.AddWorkspace("Book 2");

        // After "Book 2" is added, the original first workspace moves to index 1, and the active
        // workspace must follow the object rather than its old position.
        project.MoveWorkspace(first.Id, 1);

        Assert.Same(first, project.ActiveWorkspace);
        // The library must keep pointing at the moved workspace's story scene position, not at
        // whichever workspace now sits at index 0.
        Assert.Same(first.StoryScenePosition, project.LibraryManager.StoryScenePosition);
    }

    [Fact]
    public void AKeyATagStillUsesCannotBeDisallowedForItsType()
    {
        TagRegistry registry = ProjectManager.CreateWithStarterContent(new MutationEvents(), ProjectTemplate.Novel).LibraryManager.Registry;
        BaseTag character = registry.Tags.Items.First(tag => tag.Type.Id == DefaultTagTypes.Character.Id);
        // The example character already uses this key, so removing the character type from the
        // key's whitelist must fail.
        TraitKey key = character.TraitFolder.GetAllTraitKeys().First();

        Assert.False(new RemoveTypeFromTraitWhitelistCommand(registry, key, character.Type).Execute().Success);
        // The registry still passes its own checks, so later commands can copy it.
        Assert.True(registry.IsAllowed(key, character.Type));
        // CloneShallow is called only to show that it still runs without throwing after the
        // refused command.
        registry.CloneShallow();
    }

    [Fact]
    public void ALaterImportOfTheSameResponseSupersedesTheEarlierOne()
    {
        var feedback = new BetaFeedbackManager();
        Guid scene = Guid.NewGuid();
        // Every response targets the same scene, reader and target kind and differs only in its
        // comment, so the two imports describe the same response.
        BetaFeedbackEntry Response(string comment) => new(scene, BetaFeedbackTargetKind.Scene, "Ana", [], comment);
        Guid first = Guid.NewGuid();
        Guid second = Guid.NewGuid();

        // The first import is dated a minute earlier, which makes the second import the later one.
        feedback.ImportReceipt("first.csv", [Response("too slow")], Guid.Empty, DateTimeOffset.UtcNow.AddMinutes(-1), first);
        BetaFeedbackImportSummary summary = feedback.ImportReceipt("second.csv", [Response("better now")], Guid.Empty, DateTimeOffset.UtcNow, second);

        // The second import updates the existing entry instead of adding a new one, giving 0 added
        // and 1 updated.
        Assert.Equal((0, 1), (summary.AddedCount, summary.UpdatedCount));
        Assert.Equal("better now", Assert.Single(feedback.EntriesForTarget(scene)).Comment);
        // Effective counts are kept per import id. The superseded first import keeps none, and the
        // second owns the single response.
        Assert.Equal(0, feedback.EffectiveResponseCount(first));
        Assert.Equal(1, feedback.EffectiveResponseCount(second));
    }

    /// <summary>
    /// DoExecute captures the old title in _previous before overwriting it, and DoUndo restores it
    /// from there.
    /// </summary>
    private sealed class SetTitle(SceneData scene, string title) : Command
    {
        private string _previous = string.Empty;
        public override string DisplayLabel => "Set title";
        /// <summary>
        /// Returns false when the title already equals the target, so setting the same title counts
        /// as no work.
        /// </summary>
        protected override bool HasWork() => scene.Title != title;
        /// <summary>
        /// The shadow command works on a deep clone of the scene rather than on the scene that the
        /// test observes.
        /// </summary>
        protected override Command CreateShadowCommand() => new SetTitle(scene.CloneDeep(), title);
        protected override void DoExecute()
        {
            _previous = scene.Title;
            scene.Title = title;
        }
        protected override void DoUndo() => scene.Title = _previous;
        /// <summary>
        /// Reports the change as content of a scene entity.
        /// </summary>
        public override ChangeSet DescribeChanges() => ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Content);
    }

    private sealed class Faulting : Command
    {
        protected override bool HasWork() => true;
        protected override Command CreateShadowCommand() => new Faulting();
        /// <summary>
        /// Always throws, which is what the quarantine test relies on.
        /// </summary>
        protected override void DoExecute() => throw new InvalidOperationException("broken invariant");
        protected override void DoUndo() { }
    }
}
