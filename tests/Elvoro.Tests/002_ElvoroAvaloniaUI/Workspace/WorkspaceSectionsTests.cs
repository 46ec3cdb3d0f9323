using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Corkboard.Canvas;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Map.Canvas;
using Elvoro.AvaloniaUI.Shell.Ribbon.Bodies;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Workspace.Canvas;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Workspace;

/// <summary>
/// The Workspace story graph, timelines, Corkboard and Map as the program builds them: the real
/// services and a starter project's scope, each section's canvas shown in a headless window with
/// its real view model, worked through its own commands and pointer gestures.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class WorkspaceSectionsTests
{
    [Fact]
    public Task AddingASceneThroughTheCanvasShowsItOnTheStoryGraph() => AnalyticsHeadless.Run(async () =>
    {
        var faults = FaultCount();
        var scope = NewScope(ProjectTemplate.Novel);
        var canvas = scope.Canvas;
        var ribbon = new WorkspaceRibbon { DataContext = canvas };
        var control = new WorkspaceCanvasControl { DataContext = canvas };
        var window = Show(new DockPanel { Children = { ribbon, control } });
        DockPanel.SetDock(ribbon, Dock.Top);
        await Settle(window);
        var layer = (WorkspaceLayer)typeof(WorkspaceCanvasControl)
            .GetField("_workspaceLayer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(control)!;
        var focus = canvas.Workspace.GetAllFocuses().First();
        var before = canvas.Workspace.GetAllScenes().Count;
        var bounds = layer.FocusBoundsOf(focus.Id)!.Value;
        var focusCentre = new Point((bounds.Left + bounds.Right) / 2.0, (bounds.Top + bounds.Bottom) / 2.0);

        // The ribbon's Scene tool, then a click on the story's first focus.
        await Press(window, RibbonButton(ribbon, "Scene"));
        await Click(window, control, canvas.Camera.WorldToScreen(focusCentre));

        var scenes = canvas.Workspace.GetAllScenes();
        Assert.Equal(before + 1, scenes.Count);
        var added = scenes.Single(scene => canvas.SelectedSceneIds.Contains(scene.Id));
        Assert.NotNull(layer.SceneBoundsOf(added.Id));
        window.Close();
        Assert.Equal(faults, FaultCount());
    });

    [Fact]
    public Task CorkboardSnippetsAreAddedMovedAndConnectedOnTheBoard() => AnalyticsHeadless.Run(async () =>
    {
        var faults = FaultCount();
        var corkboard = NewScope(ProjectTemplate.Novel).Corkboard;
        // The section as the main window shows it: its ribbon above its canvas.
        var ribbon = new CorkboardRibbon { DataContext = corkboard };
        var control = new CorkboardControl { DataContext = corkboard };
        var window = Show(new DockPanel { Children = { ribbon, control } });
        DockPanel.SetDock(ribbon, Dock.Top);
        await Settle(window);
        var board = corkboard.Corkboard;
        var before = board.GetAllSnippets().Count;

        // Two cards placed with the ribbon's Snippet button.
        await Press(window, RibbonButton(ribbon, "Snippet"));
        Assert.True(corkboard.IsScenePlacementArmed);
        await Click(window, control, new Point(300, 300));
        await Press(window, RibbonButton(ribbon, "Snippet"));
        await Click(window, control, new Point(700, 300));
        var added = board.GetAllSnippets().Skip(before).ToList();
        Assert.Equal(2, added.Count);
        Assert.False(corkboard.HasNoSnippets);

        // The first card dragged down and to the right.
        var start = added[0].Bounds;
        await Drag(window, control, new Point(300, 300), new Point(360, 420));
        Assert.NotEqual(start, added[0].Bounds);
        Assert.Equal(start.Width, added[0].Bounds.Width);

        // The ribbon's Connect links the selected (just moved) card to the one picked next.
        await Press(window, RibbonButton(ribbon, "Connect"));
        await Click(window, control, new Point(700, 300));
        Assert.True(board.AreConnected(added[0], added[1]));
        window.Close();
        Assert.Equal(faults, FaultCount());
    });

    [Fact]
    public Task MapPlacesALocationMarkerAndMovesItByDragging() => AnalyticsHeadless.Run(async () =>
    {
        var faults = FaultCount();
        var scope = NewScope(ProjectTemplate.Novel);
        // The starter holds no place yet: one is added in the Library, as the user would.
        scope.Library.EnsureInitialized();
        var locations = Walk(scope.Library.Categories.SelectMany(category => category.Children))
            .OfType<TagTypeNodeViewModel>().First(node => node.RootFolder.Type.Id == DefaultTagTypes.Location.Id);
        scope.Library.AddTagToNodeCommand.Execute(locations);
        var map = scope.Map;
        var control = new MapControl { DataContext = map };
        var window = Show(control);
        map.OnActivated();
        map.AddBlankMapCommand.Execute(null);
        await Settle(window);
        Assert.True(map.HasActiveMap);
        var location = map.UnplacedLocations.First();

        // Place the location in the middle of the fitted map, then drag its pin.
        map.PlaceLocation = location;
        var centre = new Point(control.Bounds.Width / 2, control.Bounds.Height / 2);
        await Click(window, control, centre);
        var point = map.Map.PointFor(map.ActiveMap!.Id, location.Tag.Id);
        Assert.NotNull(point);
        Assert.DoesNotContain(location, map.UnplacedLocations);
        var placed = point!.Position;

        // Past the double-click time, so the press starts a drag rather than opening the place.
        await Task.Delay(600);
        await Drag(window, control, centre, centre + new Point(80, 40));
        var moved = map.Map.PointFor(map.ActiveMap!.Id, location.Tag.Id)!.Position;
        Assert.True(moved.Nx > placed.Nx && moved.Ny > placed.Ny, $"{placed} -> {moved}");
        window.Close();
        Assert.Equal(faults, FaultCount());
    });

    [Fact]
    public Task ASavedTimelineBecomesTheRouteTheMapPlays() => AnalyticsHeadless.Run(async () =>
    {
        var faults = FaultCount();
        var scope = NewScope(ProjectTemplate.Rpg);
        var map = scope.Map;
        var chooser = map.TimelineChooser;
        // The Create a timeline panel, as the ribbon's chooser opens it, over the story's decisions.
        var window = Show(new TimelineCreatePanel { DataContext = chooser });
        chooser.BeginCreation();
        await Settle(window);
        Assert.True(chooser.HasDecisions);

        chooser.FillTheRestCommand.Execute(null);
        var route = chooser.ResolvedTimeline;
        Assert.NotNull(route);
        chooser.SaveName = "  The high road ";
        chooser.SaveCommand.Execute(null);
        await Settle(window);

        var saved = scope.Project.TimelineManager.Entries.Single(entry => entry.CustomTitle == "The high road");
        Assert.Equal(route!.Id, saved.Id);
        Assert.Equal("The high road", chooser.ButtonLabel);
        Assert.Contains(chooser.Options, option => option.Name == "The high road");
        // The map now plays that route alone.
        Assert.Equal(route.IncludedFocusIds.Select(id => id.Value).OrderBy(id => id),
            map.CurrentRoute.IncludedFocusIds.OrderBy(id => id));
        window.Close();
        Assert.Equal(faults, FaultCount());
    });

    private static IEnumerable<LibraryNodeViewModel> Walk(IEnumerable<LibraryNodeViewModel> level) =>
        level.SelectMany(node => Walk(node.Children).Prepend(node));

    private static ProjectScope NewScope(ProjectTemplate template)
    {
        var services = AppServices.BuildAppProvider();
        ApplySavedTheme(services);
        var factory = (ProjectScopeFactory)services.GetService(typeof(ProjectScopeFactory))!;
        var mutationEvents = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(mutationEvents, template);
        var scope = factory.CreateCandidate(project, mutationEvents, () => Task.CompletedTask);
        scope.Activate();
        return scope;
    }

    /// <summary>
    /// As App does at start: the saved theme is applied on these services' theme service, which
    /// builds the workspace palette. The session's App already shows that theme, so another one
    /// goes first for the apply to take.
    /// </summary>
    private static void ApplySavedTheme(IServiceProvider services)
    {
        var themes = (IThemeService)services.GetService(typeof(IThemeService))!;
        var settings = (ISettingsService)services.GetService(typeof(ISettingsService))!;
        var saved = themes.Available.FirstOrDefault(theme => theme.Name == settings.Current.ThemeName) ?? themes.Available[0];
        themes.Apply(themes.Available.First(theme => theme != saved));
        themes.Apply(saved);
    }

    /// <summary>Compositor handlers that fault log it once and stop drawing.</summary>
    private static int FaultCount() =>
        AppLogging.RecentLog.Snapshot().Count(line => line.Contains("faulted and self-suspended", StringComparison.Ordinal));

    private static Window Show(Control content)
    {
        var window = new Window { Width = 1400, Height = 900, Content = content };
        window.Show();
        return window;
    }

    private static Button RibbonButton(Control ribbon, string text) =>
        ribbon.GetVisualDescendants().OfType<Button>()
            .First(button => button.GetVisualDescendants().OfType<TextBlock>().Any(label => label.Text == text));

    private static async Task Press(Window window, Button button)
    {
        Assert.True(button.Command?.CanExecute(button.CommandParameter), "The ribbon button is not bound to a command.");
        button.Command!.Execute(button.CommandParameter);
        await Settle(window);
    }

    internal static async Task Click(Window window, Control control, Point point)
    {
        var at = control.TranslatePoint(point, window)!.Value;
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        await Settle(window);
    }

    internal static async Task Drag(Window window, Control control, Point from, Point to)
    {
        var start = control.TranslatePoint(from, window)!.Value;
        var end = control.TranslatePoint(to, window)!.Value;
        window.MouseMove(start);
        window.MouseDown(start, MouseButton.Left);
        for (var step = 1; step <= 4; step++)
            window.MouseMove(start + (end - start) * (step / 4.0), RawInputModifiers.LeftMouseButton);
        window.MouseUp(end, MouseButton.Left);
        await Settle(window);
    }

    private static async Task Settle(Window window, int rounds = 6)
    {
        for (var i = 0; i < rounds; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        window.CaptureRenderedFrame();
    }
}
