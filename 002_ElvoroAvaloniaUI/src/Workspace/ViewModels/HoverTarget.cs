using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

/// <summary>
/// The workspace item under the pointer as the canvas reports it to the view model: its kind and
/// id, or <see cref="None"/> when the pointer is over empty canvas.
/// </summary>
public sealed record HoverTarget(WorkspaceSearchTargetKind? Kind, Guid? Id)
{
    /// <summary>Nothing is hovered.</summary>
    public static HoverTarget None { get; } = new(null, null);

    /// <summary>True when nothing is hovered.</summary>
    public bool IsNone => Kind is null;

    /// <summary>The target for a hovered scene, focus or timestamp; <see cref="None"/> for anything else.</summary>
    public static HoverTarget From(GridIdentity? item) => item switch
    {
        WorkspaceScene => new HoverTarget(WorkspaceSearchTargetKind.Scene, item.Id),
        Focus => new HoverTarget(WorkspaceSearchTargetKind.Focus, item.Id),
        Timestamp => new HoverTarget(WorkspaceSearchTargetKind.Timestamp, item.Id),
        _ => None,
    };
}
