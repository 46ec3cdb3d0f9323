/*
 * Exercises one scene of a Novel starter project through the Library: beats, typing into the draft
 * editor, the writer window, snapshots, comments, attached notes, spelling, word count and a
 * metric picked on the scene. NewScope builds the real service provider, creates a starter project
 * and its scope, activates the scope by reflection and initializes its Library. ShowLibrary puts
 * that Library in a headless window, OpenScene opens the first scene node's editor, and Type
 * switches to write mode and feeds text into the visible prose editor. Settle pumps the UI
 * dispatcher between steps so commits, bindings and layout finish before each assertion.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Library.Views;
using Elvoro.AvaloniaUI.Text.Colorizers;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.Core.Text;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Library;

/// <summary>
/// Planning, writing and reading one scene of a Novel starter project as the Library shows it:
/// the scene editor's own commands, its draft editor typed into, the writer window, and the
/// spelling engine the program wires in.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class SceneJobsTests
{
    [Fact]
    public Task APlannedBeatIsKeptOnTheSceneAndShownInReadMode() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        var scene = OpenScene(library);
        await Settle(window);
        // The count is taken first, so the assertion checks that exactly one beat was added
        // whatever the starter scene already holds.
        var before = scene.Beats.Count;

        scene.AddBeatCommand.Execute(null);
        var beat = scene.Beats.Last();
        beat.Title = "The ferry arrives late";
        // Commits the row's edited title to the scene model. The assertion below reads the title
        // from the draft's scene beats, not from the row.
        beat.CommitAllEdits();
        // Read mode renders the beats as visible text blocks, which ShownText then searches.
        scene.ShowReadView = true;
        await Settle(window);

        Assert.Equal(before + 1, scene.Beats.Count);
        Assert.Equal("The ferry arrives late", scene.Draft.Scene.Beats.Items.Last().Title);
        Assert.Contains(ShownText(window), text => text.Contains("The ferry arrives late", StringComparison.Ordinal));
        window.Close();
    });

    [Fact]
    public Task TextTypedInTheDraftEditorIsCommittedToTheScene() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        var scene = OpenScene(library);
        await Settle(window);

        await Type(window, scene, "Rain fell on the harbour.");
        // Write mode is turned off and the window settled before the scene's stored draft text is
        // read.
        scene.ShowWriteMode = false;
        await Settle(window);

        Assert.Contains("Rain fell on the harbour.", scene.Draft.Scene.Draft.Text, StringComparison.Ordinal);
        // "Rain fell on the harbour." counts as 5 words.
        Assert.Contains("5 words", scene.Draft.WordCountText, StringComparison.Ordinal);
        window.Close();
    });

    [Fact]
    public Task TheWriterWindowOpensOnTheScenesDraftAndTogglesFocusMode() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        var scene = OpenScene(library);
        await Settle(window);

        // Opens a non-fullscreen writer on the scene's draft pane and passes the Library window
        // along with it.
        var writer = scene.WriterService.OpenWriter(scene.Draft, window, fullscreen: false);
        await Settle(writer);
        Assert.IsType<WriterWindow>(writer);
        Assert.Same(scene.Draft, writer.DataContext);
        Assert.True(scene.WriterService.IsOpenElsewhere(scene.Draft.EntityId));

        // As the chrome's focus-mode toggle does.
        var atmosphere = (Elvoro.AvaloniaUI.FocusReading.AtmosphereController)typeof(WriterWindow)
            .GetField("_atmosphere", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(writer)!;
        var toggle = writer.GetVisualDescendants().OfType<Elvoro.AvaloniaUI.FocusReading.FocusChrome>().Single().FocusModeToggle;
        // Raising the toggle button's click event is how the chrome's own toggle reaches focus
        // mode here.
        toggle.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Primitives.ToggleButton.ClickEvent));
        await Settle(writer);
        Assert.True(atmosphere.FocusModeActive);

        writer.Close();
        await Settle(window);
        Assert.False(scene.WriterService.IsOpenElsewhere(scene.Draft.EntityId));
        window.Close();
    });

    [Fact]
    public Task TheWritersPreviousButtonTurnsOnOnceItStepsToTheNextScene() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        var scene = OpenScene(library);
        await Settle(window);
        var writer = scene.WriterService.OpenWriter(scene.Draft, window, fullscreen: false);
        await Settle(writer);
        var bar = writer.GetVisualDescendants().OfType<EditorTitleBar>().Single();
        var previous = bar.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PartPreviousButton");
        // On the first scene the previous button starts disabled.
        Assert.False(previous.IsEffectivelyEnabled);

        // As the title bar's next button does, from the first scene to the second.
        bar.NextCommand!.Execute(null);
        await Settle(writer);

        // After stepping to the second scene, there is an earlier scene to go back to.
        Assert.True(previous.IsEffectivelyEnabled);
        writer.Close();
        window.Close();
    });

    [Fact]
    public Task ASnapshotRestoresTheDraftItFroze() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        var scene = OpenScene(library);
        await Settle(window);
        // Type appends at the caret placed at the document end, so this sentence and the later one
        // build a single draft.
        await Type(window, scene, "Rain fell.");
        scene.ShowWriteMode = false;
        await Settle(window);
        // The text captured after the first commit is the state the snapshot should bring back.
        var frozen = scene.Draft.Scene.Draft.Text;

        scene.Draft.TakeSnapshot("Before the storm");
        await Type(window, scene, " Then the storm came.");
        scene.ShowWriteMode = false;
        await Settle(window);
        Assert.NotEqual(frozen, scene.Draft.Scene.Draft.Text);
        // Single fails unless exactly one snapshot row exists, and that row is named as taken.
        var row = Assert.Single(scene.Draft.SnapshotRows);
        Assert.Equal("Before the storm", row.Name);
        // The restore is addressed by the row's snapshot id, not by its name.
        scene.Draft.RestoreSnapshot(row.SnapshotId);
        await Settle(window);

        Assert.Equal(frozen, scene.Draft.Scene.Draft.Text);
        window.Close();
    });

    [Fact]
    public Task ACommentIsAddedResolvedAndRemovedThroughItsRow() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        var scene = OpenScene(library);
        await Settle(window);
        await Type(window, scene, "Rain fell on the harbour.");
        await Settle(window);

        // As the editor's comment composer does, its undo joining the open document's history.
        scene.Draft.AddComment("Check the tide tables.", 0, 4);
        // The comment covers characters 0 to 3, "Rain", and produces exactly one row.
        var row = Assert.Single(scene.Draft.CommentRows);
        // Setting Resolved on the row writes through to the comment model.
        row.Resolved = true;
        Assert.True(scene.Draft.Comments.Single().Resolved);
        // Removing through the row's command clears both the comment and its row.
        row.RemoveCommand.Execute(null);

        Assert.Empty(scene.Draft.Comments);
        Assert.Empty(scene.Draft.CommentRows);
        window.Close();
    });

    [Fact]
    public Task DeletingACommentedPhraseInTheWriterKeepsTheOtherComment() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        var scene = OpenScene(library);
        await Settle(window);
        var writer = scene.WriterService.OpenWriter(scene.Draft, window, fullscreen: false);
        // The Library moves on to another item while the writer stays open.
        library.Selected = LibraryJobsTests.AllNodes(library).First(node => node.GetType().Name == "TagNodeViewModel");
        await Settle(writer);
        var surface = writer.GetVisualDescendants().OfType<WriterSurfaceView>().Single();
        var editor = surface.GetVisualDescendants().OfType<TextEditor>().First(candidate => candidate.IsEffectivelyVisible);
        // Text enters through the text area's input path, and CommitDraft then pushes it to the
        // scene draft before any comments are anchored to it.
        editor.TextArea.PerformTextInput("Rain fell on the harbour.");
        surface.CommitDraft();
        // "fell" sits at 5 with length 4, and "harbour" at 17 with length 7.
        scene.Draft.AddComment("Which fall?", 5, 4);
        scene.Draft.AddComment("Which harbour?", 17, 7);
        await Settle(writer);

        // As selecting "Rain fell on " and deleting it does: one commented phrase goes, the other moves up.
        editor.Document.Remove(0, 13);
        surface.CommitDraft();
        await Settle(writer);

        Assert.Equal("Which harbour?", Assert.Single(scene.Draft.CommentRows).Body);
        // Removing the first 13 characters takes "fell" (5 to 8) wholly, and moves "harbour" from
        // 17 to 17 − 13 = 4.
        Assert.Equal(4, scene.Draft.Comments.Single().Start);
        writer.Close();
        window.Close();
    });

    [Fact]
    public Task ANoteAttachedToTheSceneOpensFromItsChipInReadMode() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        // Adds a note to the Notes category's group; the new note becomes the selection, which the
        // next line reads.
        library.AddBackgroundNoteCommand.Execute(library.Categories.Single(candidate => candidate.ShortName == "Notes").Group);
        var note = (LibraryNodeViewModel)library.Selected!;
        var scene = OpenScene(library);
        // Single fails unless exactly one attachable note carries the new note's id.
        scene.SelectedNoteToAttach = scene.AvailableNotesToAttach.Single(choice => choice.Id.Value == note.Id);
        scene.ShowReadView = true;
        await Settle(window);

        var read = window.GetVisualDescendants().OfType<Elvoro.AvaloniaUI.SceneReading.SceneReadView>().Single(view => view.IsEffectivelyVisible);
        // The chip is the one button bound to an attached note row; raising its click event should
        // open the note.
        var chip = read.GetVisualDescendants().OfType<Button>().Single(button => button.DataContext is AttachedNoteRowVm);
        chip.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Settle(window);

        var opened = Assert.IsType<Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel>(library.ActiveEditor);
        Assert.Equal(note.Id, opened.Id);
        window.Close();
    });

    /// <summary>
    /// The correctly spelt line flags nothing. The second flags "harbuor" and "rian" in order of
    /// appearance, joined by a space.
    /// </summary>
    [Theory]
    [InlineData("The harbour lay grey in the rain.", "")]
    [InlineData("The harbuor lay grey in the rian.", "harbuor rian")]
    public Task TheEditorsSpellingFlagsOnlyMisspeltWords(string line, string flagged) => AnalyticsHeadless.Run(() =>
    {
        var library = NewLibrary();
        var scene = OpenScene(library);
        // The colorizer the draft editor underlines with, over the spell checker the program wires in.
        var colorizer = new SpellCheckColorizer(scene.SpellChecker, () => new AvaloniaEdit.Document.TextDocument(line), () => true);
        // ComputeMisspellings is private and is invoked by reflection on the line; it yields word
        // ranges given as start and length.
        var ranges = (IReadOnlyList<WordRange>)typeof(SpellCheckColorizer)
            .GetMethod("ComputeMisspellings", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(colorizer, [line])!;

        Assert.Equal(flagged, string.Join(" ", ranges.Select(range => line.Substring(range.Start, range.Length))));
        // Nothing is awaited, so the lambda returns a completed task.
        return Task.CompletedTask;
    });

    [Fact]
    public Task TheWritingSurfaceShowsTheDraftsWordCount() => AnalyticsHeadless.Run(async () =>
    {
        var (library, window) = ShowLibrary();
        var scene = OpenScene(library);
        await Settle(window);
        // In plan mode the writing surface reads nothing of the scene editor around it.
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<WriterSurfaceView>(), surface => surface.DataContext is SceneEditorViewModel);

        await Type(window, scene, "Rain fell on the harbour.");

        // The text must equal "5 words" exactly, not merely contain it.
        Assert.Contains(ShownText(window), text => text == "5 words");
        window.Close();
    });

    [Fact]
    public Task AMetricScoredInTheSceneEditorLeavesTheUnusedMetricFindings() => AnalyticsHeadless.Run(async () =>
    {
        // The whole scope is kept because the test needs its analytics view model as well as its
        // Library.
        var scope = NewScope();
        var library = scope.Library;
        var analytics = scope.Analytics;
        // A metric of the author's own, scored on no scene yet: the analysis details flag it as unused.
        library.AddMetricToNodeCommand.Execute(library.Categories.Single(candidate => candidate.ShortName == "Metrics").Group);
        var metric = (LibraryNodeViewModel)library.Selected!;
        // The rename gives the finding message a known name to match.
        library.RenameNode(metric.Id, "Harbour Watch");
        analytics.OnActivated();
        // The details section, where the review findings show.
        analytics.ActiveSectionIndex = 4;
        Dispatcher.UIThread.RunJobs();
        // Flagged looks for the review finding that quotes the metric name and says it has no
        // score.
        bool Flagged() => analytics.CoveragePane.ReviewFindings.Any(row => row.Finding.Message.Contains("\"Harbour Watch\" has no score", StringComparison.Ordinal));
        Assert.True(Flagged());

        // As the scene editor's metric picker pins the metric on the scene.
        var scene = OpenScene(library);
        // Single fails unless exactly one available metric key carries the new metric's id.
        scene.PickedMetricKey = scene.AvailableMetricKeys.Single(choice => choice.Id.Value == metric.Id);
        // Polls for at most 40 rounds of 25 ms, about one second, running dispatcher jobs until
        // the finding clears.
        for (var i = 0; i < 40 && Flagged(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        Assert.False(Flagged());
    });

    internal static LibraryViewModel NewLibrary() => NewScope().Library;

    /// <summary>
    /// Builds a fresh project and scope per call, so tests do not share Library state.
    /// </summary>
    private static ProjectScope NewScope()
    {
        var services = AppServices.BuildAppProvider();
        var factory = (ProjectScopeFactory)services.GetService(typeof(ProjectScopeFactory))!;
        // The same mutation events object is given to the project and to its scope.
        var mutationEvents = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(mutationEvents, ProjectTemplate.Novel);
        // The scope is created with a callback that does nothing and completes at once.
        var scope = factory.CreateCandidate(project, mutationEvents, () => Task.CompletedTask);
        // Activate is private and is called by reflection before the Library is used.
        typeof(ProjectScope).GetMethod("Activate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(scope, null);
        // Builds the Library's nodes so AllNodes and OpenScene find them straight away.
        scope.Library.EnsureInitialized();
        return scope;
    }

    /// <summary>
    /// The window is 1400 by 900 and has no shell data context; the LibraryControl carries the
    /// Library.
    /// </summary>
    private static (LibraryViewModel Library, Window Window) ShowLibrary()
    {
        var library = NewLibrary();
        var window = new Window { Width = 1400, Height = 900, Content = new LibraryControl { DataContext = library } };
        window.Show();
        return (library, window);
    }

    /// <summary>
    /// Opens the first scene node found by type name. The cast throws if the active editor is not a
    /// scene editor.
    /// </summary>
    private static SceneEditorViewModel OpenScene(LibraryViewModel library)
    {
        var sceneNode = LibraryJobsTests.AllNodes(library).First(node => node.GetType().Name == "SceneNodeViewModel");
        library.OpenEditorFor(sceneNode);
        return (SceneEditorViewModel)library.ActiveEditor!;
    }

    /// <summary>Types at the end of the draft in write mode, as a writer's keystrokes reach the prose editor
    /// (its text area's text input; the headless window takes no keyboard focus).</summary>
    private static async Task Type(Window window, SceneEditorViewModel scene, string text)
    {
        scene.ShowWriteMode = true;
        await Settle(window);
        var editor = window.GetVisualDescendants().OfType<TextEditor>().First(candidate => candidate.IsEffectivelyVisible);
        // Moving the caret to the document end makes new text append to the existing draft, which
        // the snapshot test relies on for its second sentence.
        editor.TextArea.Caret.Offset = editor.Document.TextLength;
        editor.TextArea.PerformTextInput(text);
        await Settle(window);
    }

    /// <summary>
    /// A text block with null text contributes an empty string.
    /// </summary>
    private static IEnumerable<string> ShownText(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Where(block => block.IsEffectivelyVisible)
            .Select(block => block.Text ?? string.Empty);

    /// <summary>
    /// Each round runs the queued dispatcher jobs and then waits 10 ms, with four rounds by
    /// default.
    /// </summary>
    private static async Task Settle(Window window, int rounds = 4)
    {
        for (var i = 0; i < rounds; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }
}
