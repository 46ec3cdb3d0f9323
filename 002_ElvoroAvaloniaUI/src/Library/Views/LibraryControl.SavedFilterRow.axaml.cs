/*
 * Builds, in code, the items panel and per-item template for a list of saved filters. Each row is
 * a grid: the wide first column holds a flat, left-aligned button showing the item's Name and
 * running its ApplyCommand, and the auto-sized second column holds a delete button running
 * DeleteCommand. Bindings resolve by name against each row's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Input;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.VisualCore;

namespace Elvoro.AvaloniaUI.Library.Views;

public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    private static readonly FuncTemplate<Panel?> SavedFilterItemsPanelTemplate = new(() =>
    {
        var panel = new StackPanel();
        // Template priority lets a local value set later override this spacing of 2.
        panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// Both lambda arguments are ignored, so every item gets a freshly built grid with no shared
    /// controls.
    /// </summary>
    private static readonly FuncDataTemplate<object> SavedFilterRowTemplate = new((_, _) => BuildSavedFilterRow());

    private static Grid BuildSavedFilterRow()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var apply = new Button();
        row.Children.Add(apply);
        Grid.SetColumn(apply, 0);
        apply.Classes.Add("flat");
        apply.Bind(ContentControl.ContentProperty, new Binding("Name"));
        apply.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        apply.HorizontalAlignment = HorizontalAlignment.Left;
        apply.HorizontalContentAlignment = HorizontalAlignment.Left;
        ToolTip.SetTip(apply, "Apply this saved filter");

        var delete = new Button();
        row.Children.Add(delete);
        Grid.SetColumn(delete, 1);
        delete.Classes.Add("overflow-action");
        delete.Padding = new Thickness(6, 2, 6, 2);
        delete.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        AutomationProperties.SetName(delete, "Delete preset");

        var deleteContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        delete.Content = deleteContent;

        var deleteIcon = new PhosphorIcon();
        deleteContent.Children.Add(deleteIcon);
        // The resource observable keeps the icon tracking the IconDelete resource, so it updates
        // whenever that resource changes.
        deleteIcon.Bind(PhosphorIcon.IconProperty, deleteIcon.GetResourceObservable("IconDelete"));

        deleteContent.Children.Add(new TextBlock { Text = "Delete" });

        return row;
    }
}
