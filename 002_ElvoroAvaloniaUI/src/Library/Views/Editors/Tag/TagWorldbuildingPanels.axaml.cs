/*
 * Code-behind for a user control whose constructor only loads the layout declared in its paired
 * markup.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Library.Views.Editors.Tag;

public partial class TagWorldbuildingPanels : UserControl
{
    public TagWorldbuildingPanels()
    {
        // Builds the child controls from the markup, so named children are only reachable after
        // this call.
        InitializeComponent();
    }
}
