/*
 * Shows a custom context menu for the trait tree in a tag editor. The constructor wires two
 * handlers on the tree: a tunnelling one that marks right-button presses as handled, and one for
 * context requests. The context-request handler works out whether a trait or a folder is under the
 * request. It then builds add and remove items that call the ITraitTreeHost data context and shows
 * them through ContextFlyouts.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Flyouts;

namespace Elvoro.AvaloniaUI.Library.Views.Editors.Tag;

public partial class TagTraitsSection : UserControl
{
    public TagTraitsSection()
    {
        InitializeComponent();
        // Swallow right-button presses before the tree reacts to them.
        TraitTreeView.AddHandler(
            InputElement.PointerPressedEvent,
            OnTreeRightClickPointerPressed,
            RoutingStrategies.Tunnel);

        // Listening to both direct and bubbling routes catches requests raised on the tree itself
        // as well as on its item containers.
        TraitTreeView.AddHandler(
            InputElement.ContextRequestedEvent,
            OnTraitContextRequested,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private static void OnTreeRightClickPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control sourceControl)
        {
            return;
        }

        // Left and middle presses pass through untouched.
        if (e.GetCurrentPoint(sourceControl).Properties.IsRightButtonPressed)
        {
            e.Handled = true;
        }
    }

    private void OnTraitContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (DataContext is not ITraitTreeHost host)
        {
            return;
        }

        System.Guid anchorId;
        Control removeItem;

        // A trait match wins; a folder is looked up only when no trait is found, and with neither
        // the request is left unhandled.
        var trait = VisualTreeSearch.FindAncestorDataContext<TraitEditorViewModel>(e.Source);
        if (trait is not null)
        {
            anchorId = trait.Id;
            removeItem = ContextFlyouts.Item("Remove trait", trait.RemoveCommand, null);
        }
        else
        {
            var folder = VisualTreeSearch.FindAncestorDataContext<TraitFolderNodeViewModel>(e.Source);
            if (folder is null)
            {
                return;
            }

            anchorId = folder.Id;
            var capturedFolderId = folder.Id;
            removeItem = ContextFlyouts.Item("Remove folder", () => host.RemoveTraitItem(capturedFolderId));
        }

        var items = new System.Collections.Generic.List<Control>();

        // The add submenu appears only when the host has entries to offer.
        if (host.AvailableTraitEntries.Count > 0)
        {
            items.Add(TraitAddMenuBuilder.Build(host, anchorId, TraitTreeView));
        }

        var addFolderItem = new MenuItem { Header = "Add folder" };
        var capturedAnchorForFolder = anchorId;
        addFolderItem.Click += (_, _) => host.AddFolderAfter("New Folder", capturedAnchorForFolder);
        items.Add(addFolderItem);

        items.Add(new Separator());
        items.Add(removeItem);

        var menu = ContextFlyouts.Show(TraitTreeView, items);
        // Handled is set only when a menu was actually shown, so a null result lets the request
        // keep routing.
        if (menu is not null)
        {
            e.Handled = true;
        }
    }
}
