using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.Guidance;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Bodies;

/// <summary>Ribbon body for the Workspace screen: a Page group up front, then
/// Create (Scene, Branch), Arrange (Connect, Merge, Compact), the scene color
/// palette, and a Search group with a search-type picker.</summary>
public partial class WorkspaceRibbon : BoundViewControl<WorkspaceCanvasViewModel>
{
    public WorkspaceRibbon()
    {
        InitializeComponent();
    }

    private void Request(WorkspaceToolbarAction action)
        => Vm?.RequestToolbarAction(action);

    private void OnCompactLanesClicked(object? sender, RoutedEventArgs e)
        => Request(WorkspaceToolbarAction.CompactLanes);

    /// <summary>
    /// The library tree is expanded each time the picker opens.
    /// </summary>
    private void OnAddScenePickerOpened(object? sender, EventArgs e)
        => Vm?.ExpandLibraryScenePicker();

    private void OnLibrarySceneClicked(object? sender, RoutedEventArgs e)
    {
        // Only scene nodes count; a folder node or a scene without a SceneDataId is ignored, so
        // nothing is armed.
        if (sender is not Button { DataContext: WorkspaceScenePickerNodeVm { SceneDataId: { } sceneId } })
            return;

        // The flyout is closed before placement is armed, so the next canvas click places the
        // scene instead of landing on the open picker.
        AddScenePickerButton.Flyout?.Hide();
        Vm?.ArmLibraryScenePlacement(sceneId);
    }

    private void OnSearchTypeClicked(object? sender, RoutedEventArgs e)
    {
        // With no view model there is nothing to update, so the flyout stays open.
        if (sender is not Button { DataContext: WorkspaceSearchTypeChoice choice } || Vm is null)
            return;
        Vm.SelectedSearchType = choice;
        SearchTypePickerButton.Flyout?.Hide();
    }
}
