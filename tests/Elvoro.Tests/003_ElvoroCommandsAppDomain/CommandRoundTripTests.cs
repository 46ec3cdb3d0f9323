/*
 * Tests domain commands on models without a UI. Build pairs a command from one family with an
 * Observe function that renders the state the command changes as a string. The theory uses that
 * pair on a new Novel starter project: it executes, undoes and executes again, comparing the
 * strings at each step. The facts check recycle-bin round trips, how lanes are laid out again
 * after a cascade removal, what an undo records, and how a corkboard is deep-copied.
 */
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.BetaReading;
using Elvoro.Commands.AppDomain.Board;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.Tags.Rename;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Project;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Commands.AppDomain.Snippets;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry;
using Xunit;

namespace Elvoro.Tests.Commands;

public class CommandRoundTripTests
{
    /// <summary>
    /// Each call creates a new project, so no test shares model state with another.
    /// </summary>
    private static ProjectManager Novel() =>
        ProjectManager.CreateWithStarterContent(new MutationEvents(), ProjectTemplate.Novel);

    /// <summary>
    /// The exception text from a failed result becomes the assertion message, so a failure shows
    /// its cause.
    /// </summary>
    private static void AssertSucceeded(CommandResult result) =>
        Assert.True(result.Success, result.Error?.Exception?.ToString());

    /// <summary>
    /// First throws if the starter content has no tag with this name.
    /// </summary>
    private static BaseTag Character(ProjectManager project) =>
        project.LibraryManager.Registry.Tags.Items.First(tag => tag.Name == "Maren Ashworth");

    /// <summary>
    /// One command of each family, with a read-out of the state it changes.
    /// </summary>
    private static (Command Command, Func<string> Observe) Build(string family, ProjectManager project)
    {
        var workspace = project.WorkspaceManager;
        var library = project.LibraryManager;
        // Each case returns a command that has not run yet, and an observer that reads the model
        // afresh on every call.
        switch (family)
        {
            case "workspace: add a scene in a gap":
                var focusId = workspace.RootFocus!.Id;
                // The observer lists each scene as start:title and adds the timeline end, so a
                // shift in the end also shows up.
                return (new AddSceneInGapCommand(workspace, focusId, 16, 1, new WorkspaceScene(16, 16)),
                    () => string.Join(",", workspace.FindFocus(focusId)!.Scenes.Items.Select(scene => $"{scene.Start}:{scene.Scene.Data.Title}"))
                        + $" end {workspace.TimelineEnd}");
            case "workspace: spawn a branch from a focus":
                // Every lane is rendered as start+length, scene count and outgoing link count for
                // each focus, so any relayout alters the string.
                return (new SpawnFocusCommand(workspace, workspace.RootFocus!, 32, FocusType.Choice, library),
                    () => string.Join("|", workspace.Lanes.Items.Select(lane => string.Join(",", lane.Focuses.Items.Select(focus =>
                        $"{focus.Start}+{focus.Length}:{focus.Scenes.Items.Count}s>{focus.Outgoing.Count}")))));
            case "library: rename a tag":
                var tag = Character(project);
                return (new RenameTagCommand(() => library.Registry, library.Registry.FindTag, tag.Id, "Maren Vale"),
                    () => string.Join(",", library.Registry.Tags.Items.Select(item => item.Name)));
            case "snippets: move a card":
                var snippet = new Snippet("Clue", new ItemColor()) { Bounds = new Rect(0, 0, 99, 59) };
                // The card is on the board before the command is built; the move's From rectangle
                // matches its current Bounds.
                project.Corkboard.Add(snippet);
                return (new SnippetMoveCommand(project.Corkboard, new Dictionary<Guid, (Rect From, Rect To)>
                    {
                        [snippet.Id.Value] = (new Rect(0, 0, 99, 59), new Rect(40, 30, 139, 89)),
                    }),
                    () => project.Corkboard.Snippets.GetById(snippet.Id.Value).Bounds.ToString());
            case "metrics: rename a metric":
                var metric = library.MetricRegistry.Keys.Items[0];
                return (new RenameMetricCommand(library.MetricRegistry, metric, "Dread"),
                    () => string.Join(",", library.MetricRegistry.Keys.Items.Select(key => key.Name)));
            case "text: set a scene draft":
                var data = workspace.RootFocus!.Scenes.Items[0].Scene.Data;
                return (new SetDraftTextCommand(data, "It rained all night."), () => data.Draft.Text);
            case "board: set the corkboard theme":
                // Picks the first built-in theme other than the active one, so the observed name
                // changes when the command runs.
                var theme = SnippetColorTheme.BuiltIn.First(value => value != project.Corkboard.ActiveTheme);
                return (new SetCorkboardThemeCommand(project.Corkboard, theme), () => project.Corkboard.ActiveTheme.Name);
            case "project: rename the workspace":
                var entry = project.ActiveWorkspace;
                return (new RenameProjectWorkspaceCommand(project, entry.Id, "Second draft"), () => entry.Name);
            case "beta reading: create a feedback group":
                return (new CreateBetaFeedbackGroupCommand(project.BetaFeedback, Guid.NewGuid(), "First readers"),
                    () => string.Join(",", project.BetaFeedback.Groups.Select(group => group.Name)));
            default:
                // An unknown family name throws, so a typo in the list fails its case at once.
                throw new ArgumentOutOfRangeException(nameof(family), family, null);
        }
    }

    /// <summary>
    /// Each name must match a case label in Build exactly.
    /// </summary>
    public static TheoryData<string> Families() =>
    [
        "workspace: add a scene in a gap",
        "workspace: spawn a branch from a focus",
        "library: rename a tag",
        "snippets: move a card",
        "metrics: rename a metric",
        "text: set a scene draft",
        "board: set the corkboard theme",
        "project: rename the workspace",
        "beta reading: create a feedback group",
    ];

    [Theory]
    [MemberData(nameof(Families))]
    public void ExecuteUndoRedoLeavesTheModelAsBeforeAndAfter(string family)
    {
        var (command, observe) = Build(family, Novel());
        string before = observe();

        AssertSucceeded(command.Execute());
        string after = observe();
        // Ensures the command really changes what is observed; otherwise the undo check below
        // would prove nothing.
        Assert.NotEqual(before, after);

        AssertSucceeded(command.Undo());
        Assert.Equal(before, observe());

        // Executing again after Undo acts as redo and must reproduce the same after-state.
        AssertSucceeded(command.Execute());
        Assert.Equal(after, observe());
    }

    [Fact]
    public void TagDeletedToTheRecycleBinIsRestoredToItsPlace()
    {
        var project = Novel();
        var library = project.LibraryManager;
        var tag = Character(project);
        var folder = library.FindContainingFolder(tag.Id.Value)!;
        // The tag's index is recorded so the test can check it returns to the same position, not
        // just the same folder.
        int index = folder.Items.Items.ToList().IndexOf(tag);

        AssertSucceeded(new RecycleTagCommand(() => library, () => project.LibraryRecycleBin, [tag.Id]).Execute());
        Assert.DoesNotContain(tag, folder.Items.Items);
        Assert.Contains(project.LibraryRecycleBin.Items.Items, item => item.Id == tag.Id.Value);

        AssertSucceeded(new UnRecycleTagCommand(library, project.LibraryRecycleBin, [tag]).Execute());
        Assert.Same(tag, folder.Items.Items[index]);
        Assert.Same(tag, library.Registry.FindTag(tag.Id));
        Assert.DoesNotContain(project.LibraryRecycleBin.Items.Items, item => item.Id == tag.Id.Value);
    }

    [Fact]
    public void SceneFolderDeletedToTheRecycleBinIsRestoredIntoItsParentFolder()
    {
        var project = Novel();
        var library = project.LibraryManager;
        var parent = new SceneFolder("Act one");
        var folder = new SceneFolder("Flashbacks");
        library.StoryScenePosition.Items.Add(parent);
        parent.Items.Add(folder);

        AssertSucceeded(new RecycleSceneFolderCommand(library, project.LibraryRecycleBin, folder).Execute());
        AssertSucceeded(new UnRecycleSceneFolderCommand(library, project.LibraryRecycleBin, folder.Id, null, null).Execute());
        // The restored folder is the same instance, back as the parent's only item.
        Assert.Same(folder, Assert.Single(parent.Items.Items));
        Assert.DoesNotContain(project.LibraryRecycleBin.Items.Items, item => item.Id == folder.Id.Value);
    }

    [Fact]
    public void RemovingABranchWhoseLaneEmptiesMovesTheStrandedFocusToANewLane()
    {
        // Hook -> A -> F and A -> C; Hook -> B -> D. Lane 0 holds Hook, A, F; lane 1 B, C; lane 2 D.
        // Removing D strands B: C blocks its own lane, F lane 0, and lane 2 goes with D.
        static Focus Strand(int start) => new(start, 16, FocusType.Character);
        var (hook, a, f, b, c, d) = (Strand(0), Strand(16), Strand(32), Strand(16), Strand(32), Strand(32));
        var workspace = new WorkspaceManager();
        foreach (var (from, to) in new[] { (hook, a), (hook, b), (a, f), (a, c), (b, d) })
        {
            // Each link is added to both ends, the source's Outgoing and the target's Incoming.
            var link = new FocusConnect(from, to);
            from.Outgoing.Add(link);
            to.Incoming.Add(link);
        }
        foreach (var focuses in new Focus[][] { [hook, a, f], [b, c], [d] })
        {
            var lane = new Lane(48);
            foreach (var focus in focuses)
                lane.Focuses.Add(focus);
            workspace.Lanes.Add(lane);
        }
        workspace.Timestamps.Add(new Timestamp(TimestampId.New(), 3, new ItemColor(), string.Empty));
        // Hook is assigned as the root focus.
        workspace.AssignRootFocus(hook.Id);

        AssertSucceeded(new CascadeRemoveFocusCommand(workspace, d).Execute());
        var moved = workspace.FindFocus(b.Id)!;
        // B keeps its start of 16 and is lengthened from 16 to 32.
        Assert.Equal((16, 32), (moved.Start, moved.Length));
        // B ends up alone in its lane.
        Assert.Single(workspace.Lanes.Items.Single(lane => lane.Focuses.Contains(b.Id.Value)).Focuses.Items);
    }

    [Fact]
    public void UndoingABackgroundFolderAddAgainRecordsTheFolderAsItIsThen()
    {
        var project = Novel();
        var root = project.LibraryManager.BackgroundNoteRoot;
        var folder = new BackgroundNoteFolder("Rumours");
        folder.Items.Add(new BackgroundNote());
        var add = new BackgroundNoteAddFolderCommand(root, root, [folder], project.LibraryRecycleBin, _ => true);
        AssertSucceeded(add.Execute());
        AssertSucceeded(add.Undo());
        AssertSucceeded(add.Execute());

        // A second note is added after the redo, so the folder now holds two.
        folder.Items.Add(new BackgroundNote());
        AssertSucceeded(add.Undo());
        // The receipt counts two swept items: the folder as it is at the second undo, not the one
        // note it held at the first.
        Assert.Equal(2, Assert.Single(project.LibraryRecycleBin.Items.Items.OfType<RecycledPlacementReceipt>()).SweptItemCount);
    }

    [Fact]
    public void ADeepCopiedCorkboardLinksItsOwnSnippetCopies()
    {
        var board = Novel().Corkboard;
        var clue = new Snippet("Clue", new ItemColor());
        var suspect = new Snippet("Suspect", new ItemColor());
        board.Add(clue);
        board.Add(suspect);
        board.AddConnection(new SnippetConnection(clue, suspect));

        var copy = board.CloneDeep();
        // The original is changed after copying; the copy must keep "Clue".
        clue.Text = "Red herring";

        var link = Assert.Single(copy.Connections.Items);
        // The copied link points at the copy's own snippet instances, not at the originals.
        Assert.Same(copy.Snippets.GetById(clue.Id.Value), link.From);
        Assert.Equal("Clue", link.From.Text);
        Assert.Same(copy.Snippets.GetById(suspect.Id.Value), link.To);
    }
}
