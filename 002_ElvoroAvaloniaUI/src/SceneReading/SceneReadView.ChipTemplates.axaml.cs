/*
 * Builds this view's item templates in code: chips showing a label and count, note buttons, and a
 * vertical items panel. Each template discards its arguments and builds fresh controls whose
 * bindings resolve by property name against each item's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Elvoro.AvaloniaUI.Interactivity;

namespace Elvoro.AvaloniaUI.SceneReading;

public partial class SceneReadView : UserControl
{
    private static readonly FuncDataTemplate<object> ChipTemplate = new((_, _) => BuildChip());

    private static readonly FuncDataTemplate<object> NoteButtonTemplate = new((_, _) => BuildNoteButton());

    private static readonly FuncTemplate<Panel?> ItemsPanelTemplate = new(BuildItemsPanel);

    private static Control BuildChip()
    {
        var chip = new Border();
        chip.Classes.Add("chip");
        // The border colour comes from each item's AccentBrush, so differently coloured items
        // share this one template.
        chip.Bind(Border.BorderBrushProperty, new Binding("AccentBrush"));
        chip.Margin = new Thickness(0, 0, 6, 4);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        chip.Child = row;

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("header-card");
        row.Children.Add(label);

        var badge = new Border();
        badge.Classes.Add("badge");
        row.Children.Add(badge);

        var badgeText = new TextBlock();
        // Binding text to Count converts the value to its string form for display.
        badgeText.Bind(TextBlock.TextProperty, new Binding("Count"));
        badge.Child = badgeText;

        return chip;
    }

    private static Control BuildNoteButton()
    {
        var button = new Button();
        button.Classes.Add("chip-button");
        button.Margin = new Thickness(0, 0, 6, 4);
        // The item's NoteId is stored on the button through the EditorNavigation attached
        // property.
        button.Bind(EditorNavigation.NoteIdProperty, new Binding("NoteId"));

        var title = new TextBlock();
        button.Content = title;
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("header-card");

        return button;
    }

    /// <summary>
    /// A new StackPanel is built on each call, so no two items controls share a panel instance.
    /// </summary>
    private static Panel? BuildItemsPanel()
        => new StackPanel { Spacing = 10 };
}
