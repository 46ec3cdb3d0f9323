using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Sprites;
using Elvoro.AvaloniaUI.Canvas.Widgets;
using Elvoro.AvaloniaUI.Canvas.Widgets.Actuators;
using Elvoro.AvaloniaUI.Canvas.Widgets.Nodes;
using Elvoro.AvaloniaUI.Resources;
using Elvoro.AvaloniaUI.Toolbox;
using Elvoro.AvaloniaUI.Toolbox.Catalog;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AppDomain.Anchors;
using Elvoro.AppDomain.Running;
using Elvoro.AppDomain.Selection;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Action;
using Elvoro.AppDomain.Workspace.Items.Scenes.Linear;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;
using Elvoro.Rendering;
using Elvoro.Rendering.Factories;
using Elvoro.Rendering.Sprites;
using Elvoro.Rendering.Widgets;
using Elvoro.Rendering.Widgets.Actuators;
using Elvoro.Rendering.Widgets.Nodes;
using Elvoro.VisualCore.Canvases;
using Elvoro.VisualCore.Crucibles;
using Elvoro.VisualCore.Geometry;
using LinearWorkspaceScene = Elvoro.AppDomain.Workspace.Items.Scenes.Linear.WorkspaceScene;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
}
