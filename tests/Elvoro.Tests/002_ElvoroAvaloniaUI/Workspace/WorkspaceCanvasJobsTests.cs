/*
 * Headless tests of the workspace canvas and the corkboard. Most tests open the main window
 * through OpenWorkspace: a new project from a command-line style argument, waiting out warm-up,
 * closing the desktop guide and navigating to the Workspace section. They then drive the visible
 * canvas with clicks, key presses and commands, and check the workspace model before and after
 * Ctrl+Z or Ctrl+Y. The theme tests apply themes on fresh service sets and compare palette brushes
 * with theme resources. One test checks a camera built on its own. The corkboard test builds a
 * project scope directly, without the main window. Luminance and SceneCentre are helpers for the
 * colour and click checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Corkboard.Canvas;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Ribbon.Bodies;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Workspace.Canvas;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Tests.Analytics;
using Elvoro.Tests.Shell;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Workspace;

/// <summary>
/// The workspace canvas on the RPG starter as the main window shows it: its palette, its keys, its
/// undo and its camera; and corkboard cards and frames placed by dragging a region.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class WorkspaceCanvasJobsTests
{
    [Fact]
    public Task AThemeAlreadyShownStillGivesTheWorkspaceItsPaletteInTheThemesColours() => AnalyticsHeadless.Run(() =>
    {
        // App applies the saved theme on its own services; a second set of services applying the
        // same theme finds it already shown.
        var shown = (IThemeService)AppServices.BuildAppProvider().GetRequiredService<IThemeService>();
        shown.Apply(shown.Available[0]);
        var themes = AppServices.BuildAppProvider().GetRequiredService<IThemeService>();
        // Applying the same theme again on the second set of services is the case under test: its
        // workspace palette must still be built.
        themes.Apply(themes.Available[0]);

        var palette = themes.CurrentWorkspacePalette;
        Assert.NotNull(palette);
        // With Transparent as the fallback, a missing resource would match only a transparent
        // scene fill.
        Assert.Equal(ThemeResources.ResolveColor("WsSceneFillColor", Colors.Transparent), ((ISolidColorBrush)palette.SceneFill).Color);
        return Task.CompletedTask;
    });

    [Fact]
    public Task WorkspaceCardTextIsTheDarkLabelUnderADayThemeAndTheLightOneUnderADarkTheme() => AnalyticsHeadless.Run(() =>
    {
        var themes = AppServices.BuildAppProvider().GetRequiredService<IThemeService>();
        // Cozy Dark, the default theme, is applied last.
        foreach (var (theme, cardTextIsDark) in new[] { ("Cozy Day", true), ("Cozy Dark", false) })
        {
            // Single throws if the theme name is missing or appears twice among the available
            // themes.
            themes.Apply(themes.Available.Single(candidate => candidate.Name == theme));
            var palette = themes.CurrentWorkspacePalette;
            // Under both themes the dark label must really be darker than the light one. Only then
            // does the brush check below tell which of the two was picked.
            Assert.True(Luminance(palette.WorkspaceLabelDark) < Luminance(palette.WorkspaceLabelLight), theme);
            Assert.Equal(cardTextIsDark ? palette.WorkspaceLabelDark : palette.WorkspaceLabelLight, ((ISolidColorBrush)palette.WorkspaceLabelBrush).Color);
        }

        return Task.CompletedTask;
    });

    [Fact]
    public Task AClickedSceneIsDeletedWithTheDeleteKeyAndComesBackWithCtrlZ() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell, control) = await OpenWorkspace();
        var canvas = shell.Canvas;
        // Takes the first scene the interaction layer has bounds for, which is a scene that is
        // laid out and can be clicked; scenes without bounds are skipped.
        var scene = canvas.Workspace.GetAllScenes().First(scene => control.DesktopInteractionLayer.SceneBoundsOf(scene.Id) is not null);
        var before = canvas.Workspace.GetAllScenes().Count;

        // Clicking the scene's centre selects it, so the Delete key that follows acts on that
        // scene alone.
        await WorkspaceSectionsTests.Click(window, control, SceneCentre(control, scene.Id));
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        await ShellHarness.Settle();
        Assert.Equal(before - 1, canvas.Workspace.GetAllScenes().Count);

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await ShellHarness.Settle();
        Assert.Equal(before, canvas.Workspace.GetAllScenes().Count);
        window.Close();
    });

    [Fact]
    public Task DeletingABranchThatMergesTakesTheMergeAndWhatFollowsAndTheOtherBranchIsStretchedToTheEnd() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell, control) = await OpenWorkspace();
        var workspace = shell.Canvas.Workspace;
        // The branches are found by their concept text in the starter content; Single fails if the
        // content changes.
        var a = workspace.GetAllFocuses().Single(focus => focus.Concept == "Diplomatic route").Id;
        var b = workspace.GetAllFocuses().Single(focus => focus.Concept == "Direct route").Id;
        // Hook -> A -> C -> D and Hook -> B -> C: A and B split at 48, B joins A's continuation C, the
        // other branches of those splits go, and C splits at its end for D.
        var splitA = new SpawnFocusCommand(workspace, workspace.FindFocus(a)!, 48, FocusType.Character);
        var splitB = new SpawnFocusCommand(workspace, workspace.FindFocus(b)!, 48, FocusType.Character);
        Assert.True(control.Execute(splitA) && control.Execute(splitB));
        // The continuation of A's split is C, and A's spawned branch is the sibling that is
        // removed below.
        var c = splitA.ContinuationFocusId;
        // Connecting B to C turns C into a merge reached from both branches.
        Assert.True(control.Execute(new ConnectFocusCommand(workspace, workspace.FindFocus(b)!, workspace.FindFocus(c)!)));
        // Removes B's newly created foci and A's spawned branch, leaving a single path through
        // each split.
        Assert.True(control.Execute(new CascadeRemoveFocusCommand(workspace, [.. splitB.CreatedFocusIds, splitA.SpawnedFocusId])));
        var splitC = new SpawnFocusCommand(workspace, workspace.FindFocus(c)!, 64, FocusType.Character);
        // C is split at 64 and its spawned branch removed, so the continuation D follows C.
        Assert.True(control.Execute(splitC) && control.Execute(new CascadeRemoveFocusCommand(workspace, [splitC.SpawnedFocusId])));
        var d = splitC.ContinuationFocusId;
        Assert.True(control.Execute(new SetFocusConceptCommand(workspace, workspace.FindFocus(c)!, "Council meeting"))
            && control.Execute(new SetFocusConceptCommand(workspace, workspace.FindFocus(d)!, "Aftermath")));
        Assert.Equal([c], workspace.FindFocus(b)!.Outgoing.Items.Select(connect => connect.ToId));

        // The click lands 6 world units inside the top-left corner of A's bounds, converted to
        // screen space, so it hits A's body and opens the hover popup.
        var bounds = control.DesktopInteractionLayer.FocusBoundsOf(a)!.Value;
        await WorkspaceSectionsTests.Click(window, control, shell.Canvas.Camera.WorldToScreen(new Point(bounds.Left + 6, bounds.Top + 6)));
        Assert.True(control.IsHoverInfoPopupOpenForTests);
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        // Delete first asks for confirmation, listing the foci that go with A. Polling waits for
        // that dialog to open.
        await ShellHarness.Until(() => window.OwnedWindows.OfType<MessageDialogWindow>().Any());
        var dialog = Assert.Single(window.OwnedWindows.OfType<MessageDialogWindow>());
        var body = dialog.FindControl<SelectableTextBlock>("BodyText")!.Text;
        Assert.Contains("• Council meeting", body);
        Assert.Contains("• Aftermath", body);
        dialog.FindControl<Button>("PrimaryButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Removal completes after confirmation, so the test polls until A is gone before checking
        // the rest.
        await ShellHarness.Until(() => workspace.FindFocus(a) is null);
        Assert.All(new[] { a, c, d }, id => Assert.Null(workspace.FindFocus(id)));
        Assert.False(control.IsHoverInfoPopupOpenForTests);
        var stretched = workspace.FindFocus(b)!;
        // With A, C and D gone, B is lengthened so that it ends at the timeline end.
        Assert.Equal(workspace.TimelineEnd, stretched.Start + stretched.Length);

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await ShellHarness.Settle();
        Assert.All(new[] { a, c, d }, id => Assert.NotNull(workspace.FindFocus(id)));
        var restored = workspace.FindFocus(b)!;
        // Undo brings B back to ending at 48, where both splits were made, and restores its link
        // to C.
        Assert.Equal(48, restored.Start + restored.Length);
        Assert.Equal([c], restored.Outgoing.Items.Select(connect => connect.ToId));
        window.Close();
    });

    [Fact]
    public Task TheRibbonsCompactOnTheStoryPageAlsoRepacksTheBackgroundAndOneCtrlZUndoesBoth() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell, control) = await OpenWorkspace();
        var workspace = shell.Canvas.Workspace;
        // A second background thread in a lane of its own, clear of the starter's first one.
        Assert.True(control.Execute(new AddBackgroundFocusCommand(workspace, new Focus(48, 16, FocusType.Character))));
        Assert.Equal(WorkspaceTimestampArea.Story, shell.Canvas.ActiveWorkspaceArea);
        // The extra background focus gives three lanes and two background lanes before compacting;
        // after compacting there are two and one.
        Assert.Equal((3, 2), (workspace.Lanes.Items.Count, workspace.BackgroundLanes.Items.Count));

        // The Compact button is found by its visible label text, not by a control name.
        var compact = window.GetVisualDescendants().OfType<Button>().First(button =>
            button.IsEffectivelyVisible && button.GetVisualDescendants().OfType<TextBlock>().Any(label => label.Text == "Compact"));
        compact.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await ShellHarness.Settle();
        Assert.Equal((2, 1), (workspace.Lanes.Items.Count, workspace.BackgroundLanes.Items.Count));

        // A single Ctrl+Z restores both counts, so the lane repack and the background repack undo
        // as one step.
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await ShellHarness.Settle();
        Assert.Equal((3, 2), (workspace.Lanes.Items.Count, workspace.BackgroundLanes.Items.Count));
        window.Close();
    });

    [Fact]
    public Task ABranchRemovedAgainWhileItsRestoreStillAnimatesIsGoneFromWhatTheCanvasDraws() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell, control) = await OpenWorkspace();
        var workspace = shell.Canvas.Workspace;
        var branch = workspace.GetAllFocuses().Single(focus => focus.Concept == "Direct route").Id;
        var bounds = control.DesktopInteractionLayer.FocusBoundsOf(branch)!.Value;
        await WorkspaceSectionsTests.Click(window, control, shell.Canvas.Camera.WorldToScreen(new Point(bounds.Left + 6, bounds.Top + 6)));
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        await ShellHarness.Settle();
        Assert.Null(workspace.FindFocus(branch));

        // What Ctrl+Z and Ctrl+Y run, the second while the restore still animates (a headless key
        // press takes longer than that animation).
        shell.ActiveUndoCommand!.Execute(null);
        // Undo restores the focus in the model at once, while its restore animation is still
        // running.
        Assert.NotNull(workspace.FindFocus(branch));
        shell.ActiveRedoCommand!.Execute(null);
        await ShellHarness.Settle();
        Assert.Null(workspace.FindFocus(branch));
        // The last drawn frame must have no body for the branch, even though its restore animation
        // had not finished when it was removed again.
        Assert.DoesNotContain(control.DesktopInteractionLayer.LastFrameGeometryForTests.FocusBodies, body => body.FocusId == branch.Value);
        window.Close();
    });

    [Fact]
    public Task ACameraAnimationThatEndsWhereTheCameraAlreadyWasTellsThatItHasEnded() => AnalyticsHeadless.Run(async () =>
    {
        var camera = new Elvoro.AvaloniaUI.Canvas.Camera();
        var endedSeen = false;
        // The flag becomes true once any snapshot change is raised while the camera is no longer
        // animating; |= keeps it true.
        camera.SnapshotChanged += (_, _) => endedSeen |= !camera.IsAnimating;

        // The target equals the current scale and offsets, so the animation covers no distance.
        camera.AnimateTo(camera.Scale, camera.OffsetX, camera.OffsetY);
        Assert.True(camera.IsAnimating);
        await ShellHarness.Until(() => !camera.IsAnimating);
        Assert.True(endedSeen);
    });

    [Fact]
    public Task ASceneRenamedOnTheCanvasIsUndoneAndRedoneThere() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell, _) = await OpenWorkspace();
        var scene = shell.Canvas.Workspace.GetAllScenes().First().Scene.Data;
        var title = scene.Title;

        // The rename goes through the canvas, so it lands on the undo stack that Ctrl+Z and Ctrl+Y
        // use.
        shell.Canvas.RenameSceneFromSurface(scene, "The renamed gate");
        await ShellHarness.Settle();
        Assert.Equal("The renamed gate", scene.Title);

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await ShellHarness.Settle();
        Assert.Equal(title, scene.Title);
        window.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y");
        await ShellHarness.Settle();
        Assert.Equal("The renamed gate", scene.Title);
        window.Close();
    });

    [Fact]
    public Task ACardAndAFramePlacedByDraggingTakeTheDraggedRegion() => AnalyticsHeadless.Run(async () =>
    {
        // A project scope is built and activated directly, and only the corkboard control is
        // shown.
        var services = ShellHarness.Services();
        var factory = services.GetRequiredService<ProjectScopeFactory>();
        var mutationEvents = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(mutationEvents, ProjectTemplate.Rpg);
        var scope = factory.CreateCandidate(project, mutationEvents, () => Task.CompletedTask);
        scope.Activate();
        var corkboard = scope.Corkboard;
        var control = new CorkboardControl { DataContext = corkboard };
        var window = new Window { Width = 1400, Height = 900, Content = control };
        window.Show();
        await ShellHarness.Settle();
        var board = corkboard.Corkboard;
        // The drag is given in screen pixels, so the world size of a placed item is pixels divided
        // by scale. At scale 1.5, a 300 by 180 drag gives 200 by 120.
        var scale = corkboard.Camera.Scale;
        // Counting first lets Skip(cards).Single pick out the one card the drag added.
        var cards = board.GetAllSnippets().Count;

        // The command arms placement; the drag that follows defines the new card's region.
        corkboard.AddSceneCommand.Execute(null);
        await WorkspaceSectionsTests.Drag(window, control, new Point(200, 200), new Point(500, 380));
        var card = board.GetAllSnippets().Skip(cards).Single();
        // The tolerance of 2 world units allows for rounding in the drag's pointer positions.
        Assert.Equal(300 / scale, card.Bounds.Width, 2.0);
        Assert.Equal(180 / scale, card.Bounds.Height, 2.0);

        var frames = board.BackgroundElements.Count;
        corkboard.AddFrameCommand.Execute(null);
        await WorkspaceSectionsTests.Drag(window, control, new Point(700, 200), new Point(1000, 500));
        var frame = board.BackgroundElements.Skip(frames).Single();
        Assert.Equal(CorkboardBackgroundElementKind.Frame, frame.Kind);
        Assert.Equal(300 / scale, frame.Bounds.Width, 2.0);
        window.Close();
    });

    private static async Task<(MainWindow Window, MainWindowViewModel Shell, WorkspaceCanvasControl Control)> OpenWorkspace()
    {
        // The window is enlarged after opening so the canvas has room for the clicks made in the
        // tests.
        var (window, shell) = await ShellHarness.OpenMainWindow("--new-project=3");
        window.Width = 1600;
        window.Height = 1000;
        await ShellHarness.Until(() => !shell.IsWarmingUp);
        await shell.DesktopGuide.CloseCommand.ExecuteAsync(null);
        shell.NavigateToSection("Workspace");
        // Polls until a visible canvas control exists in the window's visual tree, then returns
        // the first visible one.
        await ShellHarness.Until(() => window.GetVisualDescendants().OfType<WorkspaceCanvasControl>().Any(c => c.IsEffectivelyVisible));
        var control = window.GetVisualDescendants().OfType<WorkspaceCanvasControl>().First(c => c.IsEffectivelyVisible);
        await ShellHarness.Settle();
        return (window, shell, control);
    }

    /// <summary>
    /// Channels are scaled from 0–255 to 0–1 before the luminance is computed; 255 becomes 1.0.
    /// </summary>
    private static double Luminance(Color color) =>
        Elvoro.VisualCore.Color.ColorContrastEngine.RelativeLuminance(color.R / 255d, color.G / 255d, color.B / 255d);

    private static Point SceneCentre(WorkspaceCanvasControl control, Elvoro.Core.Ids.WorkspaceSceneId id)
    {
        // The bounds are in world space; the centre is the midpoint of each pair of edges. A left
        // edge of 100 and a right edge of 300 give an x of 200.
        var bounds = control.DesktopInteractionLayer.SceneBoundsOf(id)!.Value;
        var centre = new Point((bounds.Left + bounds.Right) / 2.0, (bounds.Top + bounds.Bottom) / 2.0);
        // The cast throws if the control's DataContext is not the workspace canvas view model.
        return ((Elvoro.AvaloniaUI.Workspace.ViewModels.WorkspaceCanvasViewModel)control.DataContext!).Camera.WorldToScreen(centre);
    }
}
