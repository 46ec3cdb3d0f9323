/*
 * Sends editor navigation requests from inside this control to the window's view model. A tag id
 * opens a tag peek; otherwise a scene id opens an editing session. The view model is read from
 * DataContext at each event.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using AvaloniaEdit;
using Avalonia.Input;
using Elvoro.AvaloniaUI.Workspace.Canvas;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.Workspace.Views;

public partial class WorkspaceControl : UserControl
{
    public WorkspaceControl()
    {
        InitializeComponent();
        AddHandler(EditorNavigation.NavigationRequestedEvent, OnEditorNavigationRequested);
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    private void OnEditorNavigationRequested(object? sender, EditorNavigationRequestedEventArgs e)
    {
        var vm = Vm;
        if (vm is null)
        {
            return;
        }

        // When both ids are set, the tag id wins and the scene id is ignored.
        if (e.TagId is { } tagId)
        {
            vm.Peek.OpenTagPeekForTag(new Elvoro.Core.Ids.TagId(tagId));
        }
        else if (e.SceneId is { } sceneId)
        {
            vm.EditSession.Open(new Elvoro.Core.Ids.SceneId(sceneId));
        }
        else
        {
            // With neither id, the event stays unhandled so handlers further along its route can
            // still act on it.
            return;
        }

        e.Handled = true;
    }
}
