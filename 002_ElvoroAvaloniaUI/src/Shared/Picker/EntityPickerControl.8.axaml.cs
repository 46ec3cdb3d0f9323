/*
 * Turns clicks on entity buttons into an EntityClicked event carrying the button's string Tag,
 * skipping clicks on the entity the panel already has selected.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Elvoro.AvaloniaUI.Shared.Picker;

public partial class EntityPickerControl : UserControl
{
    public event EventHandler<string?>? EntityClicked;
    public event EventHandler<string?>? EntityTagRequested;
    public event EventHandler<string?>? EntityRenameRequested;
    public event EventHandler<string?>? EntityRedirectRequested;
    public event EventHandler<string?>? EntityHistoryRequested;
    public event EventHandler<string?>? EntityDeleteRequested;

    private void OnEntityClick(object? sender, RoutedEventArgs e)
    {
        // Nothing is raised unless the Tag is a string and DataContext is an EntityBrowserPanel,
        // so clicking the selected entity again stays silent.
        if (sender is Button { Tag: string entityRef } &&
            DataContext is EntityBrowserPanel panel &&
            entityRef != panel.SelectedEntityRef)
        {
            EntityClicked?.Invoke(this, entityRef);
        }
    }
}
