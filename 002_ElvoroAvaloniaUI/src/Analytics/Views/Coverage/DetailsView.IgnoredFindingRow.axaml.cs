/*
 * Builds the controls for the coverage details view in code, each meant as a data template that
 * binds by path to whatever item it is applied to. BuildFindingRow lays out a category pill, the
 * message's parts and a restore button. Each part is rendered by BuildMessagePart. BuildCheckGroup
 * stacks a heading and caption over the group's check references, and hands each reference to
 * BuildCoverageSection. Looks come from style classes and from optional resources found from this
 * view.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.VisualCore.Analytics.Review;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage;

public partial class DetailsView : UserControl
{
    /// <summary>A finding row: its label pill, the message's parts, and the restore action.</summary>
    private Control BuildFindingRow()
    {
        var row = new Border();
        row.Classes.Add("coverage-row");

        // The pill and the button size to their content, and the message parts take the rest of
        // the width. Column spacing is set only if the resource exists and is a double; otherwise
        // the grid keeps its default.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Child = grid;
        if (this.TryFindResource("CoverageRowActionGap", out var gap) && gap is double columnGap)
            grid.ColumnSpacing = columnGap;

        var pill = new Border();
        grid.Children.Add(pill);
        Grid.SetColumn(pill, 0);
        pill.Classes.Add("pill");
        pill.VerticalAlignment = VerticalAlignment.Center;
        var pillText = new TextBlock();
        pill.Child = pillText;
        // These bindings name no source, so they resolve against the row's DataContext, which is
        // the item being templated.
        pillText.Bind(TextBlock.TextProperty, new Binding("Category"));

        var parts = new ItemsControl();
        grid.Children.Add(parts);
        Grid.SetColumn(parts, 1);
        parts.Bind(ItemsControl.ItemsSourceProperty, new Binding("SummaryParts"));
        // If the resource is missing or is not a panel template, the ItemsControl keeps its
        // default panel.
        if (this.TryFindResource("HorizontalWrapItemsPanel", out var panel) && panel is ITemplate<Panel?> itemsPanel)
            parts.ItemsPanel = itemsPanel;
        // The template ignores its arguments, so each part gets a new TextBlock that binds through
        // its DataContext.
        parts.ItemTemplate = new FuncDataTemplate<ReviewMessagePart>((_, _) => BuildMessagePart());

        var restore = new Button();
        grid.Children.Add(restore);
        Grid.SetColumn(restore, 2);
        restore.Classes.Add("row-action");
        restore.Bind(Button.CommandProperty, new Binding("RestoreCommand"));
        restore.VerticalAlignment = VerticalAlignment.Center;
        // The button shows only an icon, so the tooltip and the accessibility name both carry the
        // label.
        ToolTip.SetTip(restore, "Restore finding");
        AutomationProperties.SetName(restore, "Restore finding");
        var icon = new PhosphorIcon();
        restore.Content = icon;
        // The indexer with ! binds the icon to a dynamic resource, so a replaced IconRestore
        // resource updates the icon.
        icon[!PhosphorIcon.IconProperty] = new DynamicResourceExtension("IconRestore");

        return row;
    }

    /// <summary>One part of a message; the subject part carries the review-subject class.</summary>
    private Control BuildMessagePart()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Classes.Add("body");
        // Toggles the review-subject class from the part's IsDistinct binding, so the subject
        // fragment's highlight comes from styles rather than from this code.
        text.BindClass("review-subject", new Binding("IsDistinct"), null!);
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        return text;
    }

    /// <summary>A check group: its heading, its description, and the references it holds.</summary>
    private Control BuildCheckGroup()
    {
        var group = new StackPanel();
        if (this.TryFindResource("CoverageGroupHeaderGap", out var gap) && gap is double spacing)
            group.Spacing = spacing;

        var header = new StackPanel();
        group.Children.Add(header);
        // The spacing between title and caption is fixed, while the spacing between the groups
        // comes from a resource.
        header.Spacing = 3;

        var title = new TextBlock();
        header.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        title.Classes.Add("header-group");
        // This local margin outranks any margin set by the header-group style.
        title.Margin = new Thickness(0);

        var caption = new TextBlock();
        header.Children.Add(caption);
        caption.Bind(TextBlock.TextProperty, new Binding("Meaning"));
        caption.Classes.Add("caption");
        caption.TextWrapping = TextWrapping.Wrap;

        var references = new ItemsControl();
        group.Children.Add(references);
        references.Bind(ItemsControl.ItemsSourceProperty, new Binding("Checks"));
        references.ItemTemplate = new FuncDataTemplate<ReviewCheckReferenceVm>((_, _) => BuildCoverageSection());

        return group;
    }
}
